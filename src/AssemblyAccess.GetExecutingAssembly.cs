public static partial class AssemblyAccess
{
    /// <summary>
    /// Returns the assembly holding this wrapper, not the caller's assembly.
    /// </summary>
    public static System.Reflection.Assembly GetExecutingAssembly()
    {
        return System.Reflection.Assembly.GetExecutingAssembly();
    }
}
