/*
 * Every log line goes to the console: LoggerFactory makes a new ConsoleLogger for each name asked,
 * ErrorLogger and ExceptionLogger send an object's errors to a logger named after its runtime
 * type, and FileLogger with ThrottleHelper lets one source through at most once per interval.
 */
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
            // Named after the concrete subclass, and the exception's full ToString text, stack
            // trace included, follows the message.
            LoggerFactory.GetNamedLogger(GetType().Name).LogError(message + " " + exception);
        }
    }

    public static class ExceptionLogger
    {
        public static void Log(ErrorLogger logger, Exception exception, string message)
        {
            logger.LogError(exception, message);
        }
    }

    /// <summary>
    /// A log that writes a source's lines at most once in its interval, unless told to ignore it.
    /// </summary>
    public class FileLogger
    {
        private readonly IMcLogger _logger;
        private readonly int _intervalMilliseconds;
        private readonly bool _asError;
        private int _lastTick;

        public FileLogger(string name, int intervalMilliseconds, bool asError)
        {
            _logger = LoggerFactory.GetLogger(name);
            _intervalMilliseconds = intervalMilliseconds;
            _asError = asError;
            // Starting one interval in the past lets the first LogWithLimit call pass the check.
            _lastTick = Environment.TickCount - intervalMilliseconds;
        }

        public void LogWithLimit(string source, string message, bool ignoreLimit)
        {
            lock (this)
            {
                // Only the check is locked; the write below runs outside it. IsIntervalElapsed
                // runs first, so the tick still moves on an elapsed interval even with ignoreLimit
                // set. Example: interval 1000, tick 5000, now 5600: 600 < 1000, so the line is
                // dropped unless ignoreLimit is true.
                if (!ThrottleHelper.IsIntervalElapsed(ref _lastTick, _intervalMilliseconds) && !ignoreLimit)
                {
                    return;
                }
            }
            if (_asError)
            {
                _logger.LogError(source + ": " + message);
            }
            else
            {
                _logger.LogInfo(source + ": " + message);
            }
        }
    }

    public static class ThrottleHelper
    {
        /// <summary>
        /// True, and the tick moved to now, once the interval has passed since the tick.
        /// </summary>
        public static bool IsIntervalElapsed(ref int lastTick, int intervalMilliseconds)
        {
            int now = Environment.TickCount;
            // With C#'s default unchecked arithmetic the difference stays right when TickCount
            // wraps from int.MaxValue to negative values.
            if (now - lastTick < intervalMilliseconds)
            {
                return false;
            }
            lastTick = now;
            return true;
        }
    }

    /// <summary>
    /// Writes the server's log lines to the standard output.
    /// </summary>
    internal class ConsoleLogger : IMcLogger
    {
        /// <summary>
        /// Static, so lines from all ConsoleLogger instances are written one at a time and never
        /// interleave.
        /// </summary>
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
                // Local time with milliseconds, then the logger's name in brackets, the level and
                // the message.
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
        // A fresh instance on each call; it holds only the name, and all instances share one write
        // lock.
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
        // Only the exception's type name and message, without the stack trace that LogException
        // writes.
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
