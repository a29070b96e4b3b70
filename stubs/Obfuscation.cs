// Stand-ins for the obfuscator's hidden-string decoders. They decode nothing: each hidden string
// reads as empty, and no plain text stands in its place. Module.t(string), the translation call,
// returns its text as it is.
public static class Module
{
    public static string t(string text)
    {
        return text;
    }

    public static T t<T>(uint id)
    {
        return Nothing<T>();
    }

    public static T v<T>(uint id)
    {
        return Nothing<T>();
    }

    public static T s<T>(uint id)
    {
        return Nothing<T>();
    }

    public static T r<T>(uint id)
    {
        return Nothing<T>();
    }

    public static T u<T>(uint id)
    {
        return Nothing<T>();
    }

    private static T Nothing<T>()
    {
        return typeof(T) == typeof(string) ? (T)(object)string.Empty : default(T);
    }
}

// The same obfuscator's decoders for strings hidden inline: they decode nothing either.
public static class McObfuscation
{
    public static string s(string hidden)
    {
        return string.Empty;
    }

    public static string t(string hidden)
    {
        return string.Empty;
    }
}
