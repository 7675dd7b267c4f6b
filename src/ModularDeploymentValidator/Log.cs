/*
 * Sets up logging for the validator in two steps: SetLogPathName chooses a folder, and
 * Configure<T> then builds a unique file name there, creates the file with a restricted access
 * list, and registers a debug-output appender and a size-rolling file appender. SetLogPathName
 * must run before Configure<T>. If the folder is unset or missing, the generated name already
 * exists, or the file cannot be created, Configure<T> returns without registering anything, and
 * logging stays unconfigured.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ModularDeploymentValidator
{
    /// <summary>
    /// This class provides functions to configure log for Modular Deployment Validator
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Number of files the rolling appender keeps.
        /// </summary>
        private const int _MaxLogFileCount = 2;

        /// <summary>
        /// Size limit for each file, turned into bytes in Configure: 12 * 1024 * 1024 = 12,582,912.
        /// </summary>
        private const long _MaxLogFileSizeInMB = 12;

        /// <summary>
        /// Gets or sets a string containing the path where the log file should be created.
        /// </summary>
        public static string LogPathName { get; private set; }

        /// <summary>
        /// Sets the log path based on the provided parameter.
        /// </summary>
        /// <param name="logInWorkingDirectory">
        /// If true, the log path is set to the working directory.
        /// If false, the log path is set to the temporary files directory.
        /// </param>
        public static void SetLogPathName(bool logInWorkingDirectory)
        {
            // The folder is read once, at this call, so a later change of the working directory
            // does not move the log.
            LogPathName = logInWorkingDirectory ? Directory.GetCurrentDirectory() : Path.GetTempPath();
        }

        /// <summary>
        /// Returns the full path for a new log file, or an empty string when the folder is blank,
        /// does not exist or the generated name is already taken. The caller treats an empty result
        /// as failure.
        /// </summary>
        private static string GetLogFileName(string logPathName)
        {
            if (string.IsNullOrWhiteSpace(logPathName))
            {
                return string.Empty;
            }

            if (!Directory.Exists(logPathName))
            {
                return string.Empty;
            }

            // A random name, with no file created for it, gives the unique suffix.
            string suffix = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            // The name combines a fixed prefix, the local time to the second in yyyyMMddHHmmss
            // form and an eight-character random suffix, so two runs in the same second still get
            // different names.
            string logFileName = Path.Combine(logPathName, "ModularDeploymentValidator_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + suffix + ".log");
            if (File.Exists(logFileName))
            {
                // An existing file is never reused, so the empty result stops logging instead of
                // writing into a file whose access list was not set here.
                return string.Empty;
            }

            return logFileName;
        }

        private static bool CreateLogFileWithACL(string logFileName)
        {
            if (string.IsNullOrWhiteSpace(logFileName))
            {
                return false;
            }

            try
            {
                // The access list gives full control to the built-in Administrators group and
                // read-and-execute to the built-in Users group, and it is applied as the file is
                // created.
                FileSecurity fileSecurity = new FileSecurity();
                IdentityReference administratorIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(administratorIdentity, FileSystemRights.FullControl, AccessControlType.Allow));
                IdentityReference usersIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(usersIdentity, FileSystemRights.ReadAndExecute, AccessControlType.Allow));

                // The stream is disposed at once, because only the empty file with its access list
                // is needed before the appender opens it.
                using (var fs = File.Create(logFileName, 4096, FileOptions.None, fileSecurity))
                { }
            }
            catch
            {
                // Any failure, such as lacking rights to the folder, is reported as false rather
                // than thrown.
                return false;
            }

            return true;
        }

        public static void Configure<T>()
        {
            string logFileName = GetLogFileName(LogPathName);

            if (!CreateLogFileWithACL(logFileName))
            {
                return; //disable log due to security issue!
            }

            // Debug-level events go only to the debug appender, through an exact-level match. Info
            // through Fatal events go to the rolling file, so debug messages never reach the file.
            // The file rolls by size under an inter-process lock.
            Torritix.Asimov.Logger.LogManager.Configure(typeof(T).Assembly,
                new Torritix.Asimov.Logger.Appender.DebugAppender
                {
                    Layout = new Torritix.Asimov.Logger.Layout.SimpleLayout(),
                    FilterList =
                    {
                        new Torritix.Asimov.Logger.Filter.LevelMatchFilter { LogLevelToMatch = Torritix.Asimov.Logger.LogLevel.Debug },
                    }
                },
                new Torritix.Asimov.Logger.Appender.RollingFileAppender
                {
                    File = logFileName,
                    RollingStyle = Torritix.Asimov.Logger.Appender.RollingFileAppender.RollingMode.Size,
                    MaxFileCount = _MaxLogFileCount,
                    MaxFileSize = (Torritix.Asimov.FrameworkCore.SizeUnit)(_MaxLogFileSizeInMB * 1024 * 1024),
                    LockingModel = new Torritix.Asimov.Logger.Appender.FileAppender.InterProcessLock(),
                    Layout = new Torritix.Asimov.Logger.Layout.PatternLayout(_ProvidedExceptionsPattern)
                    {
                        IgnoresException = false
                    },
                    FilterList =
                    {
                        new Torritix.Asimov.Logger.Filter.LevelRangeFilter { LogLevelMax = Torritix.Asimov.Logger.LogLevel.Fatal, LogLevelMin = Torritix.Asimov.Logger.LogLevel.Info },
                    }
                }
            );
        }

        /// <summary>
        /// Formats each file line as [yyyy-MM-dd HH:mm:ss] {Level @ LoggerName} Message, where the
        /// doubled braces produce literal braces. As a static field initializer, it is already set
        /// by the time Configure reads it.
        /// </summary>
        private static readonly Func<Torritix.Asimov.Logger.LoggingEvent, string> _ProvidedExceptionsPattern = @event =>
        {
            string timestampStr = string.Format("{0:yyyy-MM-dd HH:mm:ss}", @event.Timestamp);

            return string.Format("[{0}] {{{1} @ {2}}} {3}", timestampStr, @event.Level, @event.LoggerName, @event.Message);
        };
    }
}
