using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Torritix.Asimov.Verification;
using Xunit;

namespace ModularDeploymentValidator.Tests
{
    [Collection(nameof(Fixture))]
    public class VerificationTests
    {
        private readonly Fixture _Fixture;

        public VerificationTests(Fixture fixture)
        {
            _Fixture = fixture;
        }

        [Fact]
        public void OnlyTrustedTorritixSignaturesCount()
        {
            Assert.True(VerificationProvider.IsTorritixSigned(Fixture.Sign(_Fixture.Pack(), _Fixture.Torritix)));
            Assert.False(VerificationProvider.IsTorritixSigned(_Fixture.Pack()));
            Assert.False(VerificationProvider.IsTorritixSigned(Fixture.Sign(_Fixture.Pack(), _Fixture.Other)));
            Assert.False(VerificationProvider.IsTorritixSigned(Fixture.Sign(_Fixture.Pack(), _Fixture.Untrusted)));
        }

        [Fact]
        public void NestedSignatureIsReadToo()
        {
            string file = Fixture.Sign(Fixture.Sign(_Fixture.Pack(), _Fixture.Torritix), _Fixture.Other, "sha512", true);

            var signers = new Authenticode(file).GetSigningInfo();

            Assert.Equal(new[] { "sha256", "sha512" }, signers.Select(s => s.HashAlgorithm));
            Assert.Equal(new[] { "torritix", "other" }, signers.Select(s => s.Certificate.GetNameInfo(X509NameType.SimpleName, false)));
        }

        private string Dll(bool signed = true)
        {
            string file = Path.Combine(_Fixture.Folder, Path.GetRandomFileName() + ".dll");
            File.Copy(Path.Combine(Fixture.BinFolder, "ModularDeploymentValidator.Stubs.dll"), file);
            return signed ? Fixture.Sign(file, _Fixture.Torritix) : file;
        }

        private static bool CanWrite(string file)
        {
            try
            {
                File.Open(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite).Dispose();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        [Fact]
        public void DllReferenceLocksASignedDllUntilDisposed()
        {
            string file = Dll();
            using (new UnmanagedDllReference(file))
            {
                Thread.Sleep(500);
                Assert.False(CanWrite(file));
            }

            Assert.True(CanWrite(file));

            string unsigned = Dll(false);
            Assert.Throws<AuthenticationException>(() => new UnmanagedDllReference(unsigned));
            Assert.True(CanWrite(unsigned));
        }

        [Fact]
        public void DllReferenceReleasesItsLockWhenAnotherHandleIsOpen()
        {
            string file = Dll();
            using FileStream other = File.OpenRead(file);
            using UnmanagedDllReference reference = new UnmanagedDllReference(file);

            Assert.True(SpinWait.SpinUntil(() => Process.GetCurrentProcess().EnumerateFileHandles().Count(h => h.FileInfo?.FullName == file) == 1, 10000));
        }

        [Fact]
        public void ProcessFileHandlesAreTheProcessOwn()
        {
            string file = Dll(false);
            using FileStream stream = File.OpenRead(file);
            using Process child = Process.Start(new ProcessStartInfo("sh", $"-c 'exec 3<{file}; sleep 5'") { UseShellExecute = false });
            Thread.Sleep(300);

            var handles = Process.GetCurrentProcess().EnumerateFileHandles().ToList();

            Assert.Contains(handles, h => h.FileInfo?.FullName == file);
            Assert.All(handles, h => Assert.Equal(Process.GetCurrentProcess().Id, h.ProcessId));
            child.Kill();
        }
    }
}
