using System;
using Gardalor;

namespace Gardalor
{
    public interface IMcLogger
    {
        void LogInfo(string message);
        void LogDebug(string message);
        void LogError(string message);
    }

    /// <summary>
    /// Something that errors can be logged for, such as a request processor.
    /// </summary>
    public abstract class ErrorLogger
    {
        public void LogError(Exception exception, string message)
        {
            LoggerFactory.GetNamedLogger(GetType().Name).LogError(message + " " + exception);
        }
    }

    /// <summary>
    /// Writes the server's log lines to the standard output.
    /// </summary>
    internal class ConsoleLogger : IMcLogger
    {
        private static readonly object _writeLock = new object();
        private readonly string _name;

        public ConsoleLogger(string name)
        {
            _name = name;
        }

        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogDebug(string message)
        {
            Write("DEBUG", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            lock (_writeLock)
            {
                Console.Out.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, _name, level, message);
                Console.Out.Flush();
            }
        }
    }
}

public static class LoggerFactory
{
    public static IMcLogger GetLogger()
    {
        return GetLogger("SERVER");
    }

    public static IMcLogger GetLogger(string name)
    {
        return new ConsoleLogger(name);
    }

    public static IMcLogger GetNamedLogger(string name)
    {
        return GetLogger(name);
    }

    public static void LogError(string message)
    {
        GetLogger().LogError(message);
    }

    public static void LogError(Exception exception, string message)
    {
        GetLogger().LogError(message + " " + exception.GetType().Name + ": " + exception.Message);
    }

    public static void LogException(Exception exception, string message)
    {
        GetLogger().LogError(message + " " + exception);
    }

    public static void WriteError(string message)
    {
        LogError(message);
    }
}
