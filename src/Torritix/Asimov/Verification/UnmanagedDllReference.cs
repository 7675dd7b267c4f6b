using Torritix.Asimov.FrameworkCore.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Authentication;
using System.Threading;

namespace Torritix.Asimov.Verification
{
    /// <summary>
    /// Represents a file stream for an unmanaged DLL.
    /// The file holds file lock and file-sharing rights until this instance is disposed
    /// </summary>
    public sealed class UnmanagedDllReference : IDisposable
    {
        private readonly FileStream _FileStream;
        /// <summary>
        /// Creates a lock on <paramref name="path"/> to prevent modification by any other processes on the system
        /// </summary>
        /// <param name="path"></param>
        public UnmanagedDllReference(string path)
        {
            // The stream is opened before the signature check so the file cannot be swapped
            // between checking and locking; FileShare.Read lets others read but not write or
            // delete while it is held.
            _FileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Validate the signature on this file.
            if (!VerificationProvider.IsTorritixSigned(path))
            {
                // Release the lock before throwing, since the caller never receives an instance to
                // dispose.
                _FileStream.Dispose();
                throw new AuthenticationException("No valid signature found for \"" + path + "\"");
            }

            // The timer is started only once the field is set, at once and then every minute,
            // passing the file's info as state so the callback needs no stored path.
            _HandlePollingTimer = new Timer(CheckHandles, new FileInfo(path), Timeout.Infinite, ONE_MINUTE);
            _HandlePollingTimer.Change(START_NOW, ONE_MINUTE);
        }

        private readonly Timer _HandlePollingTimer;

        private const int ONE_SECOND = 1000;
        private const int ONE_MINUTE = 60 * ONE_SECOND;
        private const int START_NOW = 0;

        /// <summary>
        /// Runs on a thread-pool thread. Matching is by file name only, not full path, so a
        /// same-named file in another folder also counts.
        /// </summary>
        private void CheckHandles(object stateInfo)
        {
            var info = (FileInfo)stateInfo;
            foreach (var handle in Process.GetCurrentProcess().EnumerateFileHandles())
            {
                int handleCount = handle.FindHandleCount();
                if (handle.FileInfo != null && handle.FileInfo.Name == info.Name)
                {
                    // More than one handle to the file in this process releases the lock; disposal
                    // stops the timer too.
                    if (handleCount > 1)
                    {
                        this.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Releases the file lock and allows other processes to access the file
        /// </summary>
        public void Dispose()
        {
            // Dispose may run twice (timer callback and owner), so both calls must tolerate
            // repeats.
            _FileStream?.Dispose();
            _HandlePollingTimer.Dispose();
        }
    }
}
