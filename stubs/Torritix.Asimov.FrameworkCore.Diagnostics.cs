// Stand-in for Torritix.Asimov.FrameworkCore.Diagnostics: the system's handle table, read from
// /proc/<pid>/fd of every process that can be read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Unix;

namespace Torritix.Asimov.FrameworkCore.Diagnostics
{
    public static class SystemResources
    {
        /// <summary>One handle an open descriptor, from one reading of all processes.</summary>
        public static IEnumerable<FileHandle> EnumerateFileHandles()
        {
            List<FileHandle> handles = new List<FileHandle>();
            foreach (string processFolder in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(processFolder), out int processId))
                {
                    continue;
                }

                try
                {
                    foreach (string descriptor in Directory.GetFiles(Path.Combine(processFolder, "fd")))
                    {
                        handles.Add(new FileHandle(processId, new UnixSymbolicLinkInfo(descriptor).ContentsPath, handles));
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return handles;
        }
    }

    public class FileHandle
    {
        private readonly string _Target;
        private readonly List<FileHandle> _AllHandles;

        internal FileHandle(int processId, string target, List<FileHandle> allHandles)
        {
            ProcessId = processId;
            _Target = target;
            _AllHandles = allHandles;
            FileInfo = target.StartsWith("/") && new UnixFileInfo(target) is UnixFileInfo info && info.Exists && info.IsRegularFile ? new FileInfo(target) : null;
        }

        public int ProcessId { get; }

        /// <summary>The file the descriptor names, or null when it names no regular file.</summary>
        public FileInfo FileInfo { get; }

        /// <summary>The number of open descriptors, across all processes read, naming the same file.</summary>
        public int FindHandleCount()
        {
            return _AllHandles.Count(handle => handle._Target == _Target);
        }
    }
}
