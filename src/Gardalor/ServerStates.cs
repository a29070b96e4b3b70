namespace Gardalor
{
    public enum ServerStates
    {
        /// <summary>The server holds a licence and does its work.</summary>
        Working,
        /// <summary>No licence key was found; only licensing requests run.</summary>
        Licensing
    }
}
