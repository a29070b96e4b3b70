/*
 * Exposes the assembly that contains this class through a static accessor.
 */
using System.Reflection;

public static partial class AssemblyAccess
{
  public static Assembly GetAssembly()
  {
    return Assembly.GetExecutingAssembly();
  }
}
