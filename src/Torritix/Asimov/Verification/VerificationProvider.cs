using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.Asimov.Verification
{
    /// <summary>
    /// Decides whether a file may be trusted as Torritix's.
    /// </summary>
    public static class VerificationProvider
    {
        /// <summary>
        /// True when the file carries a valid, trusted signature whose signer's certificate names
        /// the organisation Torritix; any failure to verify counts as not signed.
        /// </summary>
        public static bool IsTorritixSigned(string path)
        {
            try
            {
                return new Authenticode(path).GetSigningInfo().Any(info => info.Certificate.SubjectName
                    .Decode(X500DistinguishedNameFlags.UseNewLines)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Contains("O=Torritix"));
            }
            catch
            {
                return false;
            }
        }
    }
}
