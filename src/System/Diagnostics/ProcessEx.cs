using Torritix.Asimov.FrameworkCore.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace System.Diagnostics
{
    /// <summary>Extension Methods for <see cref="Process"/></summary>
    public static class ProcessEx
    {
        /// <summary>Enumerate all open file handles in this process</summary>
        /// <param name="process"><see cref="Process"/> Instance of type <see cref="Process"/></param>
        /// <returns><see cref="IEnumerable{FileHandle}"/></returns>
        public static IEnumerable<FileHandle> EnumerateFileHandles(this Process process)
        {
            // Enumerates handles system-wide and filters by process id, so cost grows with every
            // handle on the machine, not just this process.
            return SystemResources.EnumerateFileHandles().Where((handle) => (long)handle.ProcessId == process.Id);
        }
    }
}
