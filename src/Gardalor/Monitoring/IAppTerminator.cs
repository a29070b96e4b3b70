using System.Threading.Tasks;

namespace Gardalor.Monitoring
{
    /// <summary>
    /// Stops the server and ends the process with the exit code given.
    /// </summary>
    public interface IAppTerminator
    {
        Task ShutdownAsync(int exitCode, string reason);
    }
}
