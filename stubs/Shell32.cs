// Stand-in for the Windows Shell's COM objects (Shell32), which Mono can't activate. Copying a
// cabinet's items unpacks it with Debian's cabextract.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>Declared as an interop assembly declares it, so "new Shell()" creates ShellClass.</summary>
    [ComImport, Guid("286E6F1B-7113-4355-9562-96B7E9D64C54"), CoClass(typeof(ShellClass))]
    public interface Shell
    {
        Folder NameSpace(object vDir);
    }

    /// <summary>The coclass, CLSID 13709620-C279-11CE-A49E-444553540000 on Windows.</summary>
    public class ShellClass : Shell
    {
        public Folder NameSpace(object vDir)
        {
            return new Folder((string)vDir);
        }
    }

    /// <summary>A folder, or a cabinet file seen as a folder.</summary>
    public class Folder
    {
        private readonly string _Path;

        internal Folder(string path)
        {
            _Path = path;
        }

        public FolderItems Items()
        {
            return new FolderItems(_Path);
        }

        /// <summary>Unpacks the cabinet whose items are given into this folder.</summary>
        public void CopyHere(object vItem, object vOptions)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("cabextract", $"-q -d \"{_Path}\" \"{((FolderItems)vItem).Path}\"") { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(startInfo))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new COMException($"CopyHere: cabextract failed: {errors}");
                }
            }
        }
    }

    /// <summary>All items of a folder.</summary>
    public class FolderItems
    {
        internal FolderItems(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }
}
