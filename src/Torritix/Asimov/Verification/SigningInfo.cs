/*
 * Holds one signer's results as read-only values: its certificate, its timestamp (default DateTime
 * when none is found) and its hash algorithm's friendly name, which may be null.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.Asimov.Verification
{
    internal class SigningInfo
    {
        public X509Certificate2 Certificate { get; }

        public DateTime Timestamp { get; }

        public string HashAlgorithm { get; }

        public SigningInfo(X509Certificate2 certificate, DateTime timestamp, string hashAlgorithm)
        {
            this.Certificate = certificate;
            this.Timestamp = timestamp;
            this.HashAlgorithm = hashAlgorithm;
        }
    }
}
