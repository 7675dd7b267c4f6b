// Stand-in for the Torritix.Asimov.Logger library and Torritix.Asimov.FrameworkCore.SizeUnit. The
// writing, size rolling and inter-process locking are handed to log4net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net.Core;
using log4net.Filter;
using Torritix.Asimov.FrameworkCore;

namespace Torritix.Asimov.FrameworkCore
{
    /// <summary>A size in bytes.</summary>
    public struct SizeUnit
    {
        public long Bytes { get; private set; }

        public static explicit operator SizeUnit(long bytes)
        {
            return new SizeUnit { Bytes = bytes };
        }
    }
}

namespace Torritix.Asimov.Logger
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public interface ILog
    {
        void Debug(object message);

        void Info(object message);

        void Error(object message);

        void Error(object message, Exception exception);
    }

    public sealed class LoggingEvent
    {
        internal LoggingEvent(log4net.Core.LoggingEvent loggingEvent)
        {
            Timestamp = loggingEvent.TimeStamp;
            Level = (LogLevel)Enum.Parse(typeof(LogLevel), loggingEvent.Level.Name, true);
            LoggerName = loggingEvent.LoggerName;
            Message = loggingEvent.RenderedMessage;
        }

        public DateTime Timestamp { get; }

        public LogLevel Level { get; }

        public string LoggerName { get; }

        public string Message { get; }

        internal static Level ToLevel(LogLevel level)
        {
            return new[] { log4net.Core.Level.Debug, log4net.Core.Level.Info, log4net.Core.Level.Warn, log4net.Core.Level.Error, log4net.Core.Level.Fatal }[(int)level];
        }
    }

    public static class LogManager
    {
        private sealed class Logger : LogImpl, ILog
        {
            public Logger(ILogger logger) : base(logger)
            {
            }
        }

        /// <summary>The logger writes through the appenders configured for the type's assembly.</summary>
        public static ILog GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(type).Logger);
        }

        public static void Configure(Assembly assembly, params log4net.Appender.AppenderSkeleton[] appenders)
        {
            foreach (log4net.Appender.AppenderSkeleton appender in appenders)
            {
                appender.ActivateOptions();
            }

            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(assembly), appenders);
        }
    }
}

namespace Torritix.Asimov.Logger.Appender
{
    /// <summary>Writes to the debug output.</summary>
    public class DebugAppender : log4net.Appender.DebugAppender
    {
        /// <summary>An event is appended only when every filter lets it through.</summary>
        public List<IFilter> FilterList { get; } = new List<IFilter>();

        public override void ActivateOptions()
        {
            FilterList.ForEach(AddFilter);
            base.ActivateOptions();
        }
    }

    /// <summary>Declares FileAppender.InterProcessLock.</summary>
    public class FileAppender : log4net.Appender.FileAppender
    {
    }

    public class RollingFileAppender : log4net.Appender.RollingFileAppender
    {
        /// <summary>An event is appended only when every filter lets it through.</summary>
        public List<IFilter> FilterList { get; } = new List<IFilter>();

        /// <summary>The number of files kept, the current one included.</summary>
        public int MaxFileCount
        {
            set => MaxSizeRollBackups = value - 1;
        }

        public new SizeUnit MaxFileSize
        {
            set => base.MaxFileSize = value.Bytes;
        }

        public override void ActivateOptions()
        {
            FilterList.ForEach(AddFilter);
            base.ActivateOptions();
        }
    }
}

namespace Torritix.Asimov.Logger.Layout
{
    public class SimpleLayout : log4net.Layout.SimpleLayout
    {
    }

    /// <summary>
    /// Writes each event as the given function formats it; unless IgnoresException is set, the
    /// event's exception follows the line.
    /// </summary>
    public class PatternLayout : log4net.Layout.LayoutSkeleton
    {
        private readonly Func<LoggingEvent, string> _Pattern;

        public PatternLayout(Func<LoggingEvent, string> pattern)
        {
            _Pattern = pattern;
        }

        public override void ActivateOptions()
        {
        }

        public override void Format(TextWriter writer, log4net.Core.LoggingEvent loggingEvent)
        {
            writer.WriteLine(_Pattern(new LoggingEvent(loggingEvent)));
            if (!IgnoresException && loggingEvent.ExceptionObject != null)
            {
                writer.WriteLine(loggingEvent.ExceptionObject);
            }
        }
    }
}

namespace Torritix.Asimov.Logger.Filter
{
    /// <summary>Lets through the one level, and denies every other.</summary>
    public class LevelMatchFilter : LevelRangeFilter
    {
        public LogLevel LogLevelToMatch
        {
            set => LogLevelMin = LogLevelMax = value;
        }
    }

    /// <summary>Lets through the levels from LogLevelMin to LogLevelMax, and denies the others.</summary>
    public class LevelRangeFilter : log4net.Filter.LevelRangeFilter
    {
        public LevelRangeFilter()
        {
            AcceptOnMatch = false;
        }

        public LogLevel LogLevelMin
        {
            set => LevelMin = LoggingEvent.ToLevel(value);
        }

        public LogLevel LogLevelMax
        {
            set => LevelMax = LoggingEvent.ToLevel(value);
        }
    }
}
