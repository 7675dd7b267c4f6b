// Stand-in for Torritix.Asimov.Interop and Windows' wintrust.dll. WinVerifyTrust verifies a file's
// Authenticode signatures with Debian's osslsigncode, trusting the certificates of the Root stores;
// the structures hold only the members that are read or written. No timestamps: the verify time
// is the system time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Torritix.Asimov.FrameworkCore.Unmanaged;
using static Torritix.Asimov.Interop.Global;

namespace Torritix.Asimov.Interop
{
    public static class Global
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_SIGNATURE_SETTINGS
        {
            public int cbStruct;
            public int dwIndex;
            public int dwFlags;
            public int cSecondarySigs;
            public int dwVerifiedSigIndex;
            public IntPtr pCryptoPolicy;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_PROVIDER_DATA
        {
            public int cbStruct;
            public int csSigners;
            public IntPtr pasSigners;
            public FILETIME sftSystemTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_PROVIDER_SGNR
        {
            public int cbStruct;
            public FILETIME sftVerifyAsOf;
            public int csCertChain;
            public IntPtr pasCertChain;
            public IntPtr psSigner;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public IntPtr pszObjId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CMSG_SIGNER_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public int dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public int cbCertEncoded;
        }

        /// <summary>
        /// A pointer to a CERT_CONTEXT. Mono can't make a certificate from a native context, so it
        /// converts to the encoded certificate instead.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PCCERT_CONTEXT
        {
            public IntPtr Pointer;

            public static implicit operator byte[](PCCERT_CONTEXT certContext)
            {
                CERT_CONTEXT context = Marshal.PtrToStructure<CERT_CONTEXT>(certContext.Pointer);
                byte[] encoded = new byte[context.cbCertEncoded];
                Marshal.Copy(context.pbCertEncoded, encoded, 0, encoded.Length);
                return encoded;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_PROVIDER_CERT
        {
            public int cbStruct;
            public PCCERT_CONTEXT pCert;
        }
    }

    public static class WinTrust
    {
        private const int TRUST_E_SUBJECT_NOT_TRUSTED = unchecked((int)0x800B0004);
        private const int WSS_GET_SECONDARY_SIG_COUNT = 0x00000002;
        private const int WTD_STATEACTION_VERIFY = 1;
        private const int WTD_STATEACTION_CLOSE = 2;
        private const string NESTED_SIGNATURE_OID = "1.3.6.1.4.1.311.2.4.1";

        /// <summary>The memory of each open state, by its handle.</summary>
        private static readonly Dictionary<IntPtr, List<UnmanagedBuffer>> _States = new Dictionary<IntPtr, List<UnmanagedBuffer>>();

        /// <summary>
        /// The action id and window handle are ignored, so every call verifies Authenticode in the
        /// same way, where WinVerifyTrust picks its policy provider by pgActionID;
        /// fdwRevocationChecks, dwProvFlags and dwUIChoice are not read either, so settings for
        /// revocation or prompting have no effect here.
        /// </summary>
        public static int WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWVTData)
        {
            WINTRUST_DATA data = Marshal.PtrToStructure<WINTRUST_DATA>(pWVTData);
            if (data.dwStateAction == WTD_STATEACTION_CLOSE)
            {
                lock (_States)
                {
                    if (_States.TryGetValue(data.hWVTStateData, out List<UnmanagedBuffer> buffers))
                    {
                        _States.Remove(data.hWVTStateData);
                        buffers.ForEach(buffer => buffer.Dispose());
                    }
                }

                return 0;
            }

            // Assumes pFile points to a WINTRUST_FILE_INFO, whatever dwUnionChoice says, and uses
            // only the path; hFile is never read, whereas WinVerifyTrust also accepts catalog and
            // blob subjects and reads an open file handle when one is given.
            string path = Marshal.PtrToStringUni(Marshal.PtrToStructure<WINTRUST_FILE_INFO>(data.pFile).pcwszFilePath);
            string rootsFile = WriteRootCertificates();
            string signatureFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".der");
            try
            {
                if (RunOsslsigncode($"verify -CAfile \"{rootsFile}\" -in \"{path}\"") != 0 ||
                    RunOsslsigncode($"extract-signature -in \"{path}\" -out \"{signatureFile}\"") != 0)
                {
                    return TRUST_E_SUBJECT_NOT_TRUSTED;
                }

                List<SignedCms> signatures = ReadSignatures(File.ReadAllBytes(signatureFile));
                int index = 0;
                if (data.pSignatureSettings != IntPtr.Zero)
                {
                    WINTRUST_SIGNATURE_SETTINGS settings = Marshal.PtrToStructure<WINTRUST_SIGNATURE_SETTINGS>(data.pSignatureSettings);
                    if ((settings.dwFlags & WSS_GET_SECONDARY_SIG_COUNT) != 0)
                    {
                        settings.cSecondarySigs = signatures.Count - 1;
                        Marshal.StructureToPtr(settings, data.pSignatureSettings, false);
                    }

                    index = settings.dwIndex;
                }

                if (data.dwStateAction == WTD_STATEACTION_VERIFY)
                {
                    if (index >= signatures.Count)
                    {
                        return TRUST_E_SUBJECT_NOT_TRUSTED;
                    }

                    data.hWVTStateData = CreateState(signatures[index].SignerInfos[0]);
                    Marshal.StructureToPtr(data, pWVTData, false);
                }

                return 0;
            }
            finally
            {
                File.Delete(rootsFile);
                File.Delete(signatureFile);
            }
        }

        public static IntPtr WTHelperProvDataFromStateData(IntPtr hStateData)
        {
            return hStateData;
        }

        /// <summary>
        /// fCounterSigner and idxCounterSigner are ignored, so the signer itself is returned even
        /// when a counter signer is asked for, while WinTrust returns the counter signer at
        /// idxCounterSigner when fCounterSigner is true.
        /// </summary>
        public static IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, int idxSigner, bool fCounterSigner, int idxCounterSigner)
        {
            CRYPT_PROVIDER_DATA data = Marshal.PtrToStructure<CRYPT_PROVIDER_DATA>(pProvData);
            return idxSigner < data.csSigners ? data.pasSigners + idxSigner * Marshal.SizeOf<CRYPT_PROVIDER_SGNR>() : IntPtr.Zero;
        }

        public static IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, int idxCert)
        {
            CRYPT_PROVIDER_SGNR signer = Marshal.PtrToStructure<CRYPT_PROVIDER_SGNR>(pSgnr);
            return idxCert < signer.csCertChain ? signer.pasCertChain + idxCert * Marshal.SizeOf<CRYPT_PROVIDER_CERT>() : IntPtr.Zero;
        }

        /// <summary>The primary signature, then the signatures nested in it.</summary>
        private static List<SignedCms> ReadSignatures(byte[] encoded)
        {
            SignedCms primary = new SignedCms();
            primary.Decode(encoded);
            List<SignedCms> signatures = new List<SignedCms> { primary };
            foreach (CryptographicAttributeObject attribute in primary.SignerInfos[0].UnsignedAttributes)
            {
                if (attribute.Oid.Value == NESTED_SIGNATURE_OID)
                {
                    foreach (AsnEncodedData value in attribute.Values)
                    {
                        SignedCms nested = new SignedCms();
                        nested.Decode(value.RawData);
                        signatures.Add(nested);
                    }
                }
            }

            return signatures;
        }

        /// <summary>Lays out provider data with one signer and its certificate.</summary>
        private static IntPtr CreateState(SignerInfo signerInfo)
        {
            List<UnmanagedBuffer> buffers = new List<UnmanagedBuffer>();
            IntPtr Allocate(byte[] bytes)
            {
                HGlobalBuffer buffer = new HGlobalBuffer(bytes);
                buffers.Add(buffer);
                return buffer;
            }

            IntPtr AllocateStructure<T>(T value) where T : struct
            {
                HGlobalBuffer buffer = new HGlobalBuffer(Marshal.SizeOf<T>());
                Marshal.StructureToPtr(value, buffer, false);
                buffers.Add(buffer);
                return buffer;
            }

            long now = DateTime.Now.ToFileTime();
            FILETIME systemTime = new FILETIME { dwHighDateTime = (int)(now >> 32), dwLowDateTime = (int)now };
            byte[] certificate = signerInfo.Certificate.RawData;
            IntPtr certContext = AllocateStructure(new CERT_CONTEXT { dwCertEncodingType = 1, pbCertEncoded = Allocate(certificate), cbCertEncoded = certificate.Length });
            IntPtr providerCert = AllocateStructure(new CRYPT_PROVIDER_CERT { cbStruct = Marshal.SizeOf<CRYPT_PROVIDER_CERT>(), pCert = new PCCERT_CONTEXT { Pointer = certContext } });
            IntPtr hashAlgorithm = Allocate(Encoding.ASCII.GetBytes(signerInfo.DigestAlgorithm.Value + "\0"));
            IntPtr signerInfoPointer = AllocateStructure(new CMSG_SIGNER_INFO { HashAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER { pszObjId = hashAlgorithm } });
            // The chain holds only the signer's own certificate, csCertChain being 1, whereas the
            // provider data from WinVerifyTrust holds the whole chain up to the root; a caller
            // that walks past index 0 gets IntPtr.Zero.
            IntPtr signer = AllocateStructure(new CRYPT_PROVIDER_SGNR { cbStruct = Marshal.SizeOf<CRYPT_PROVIDER_SGNR>(), sftVerifyAsOf = systemTime, csCertChain = 1, pasCertChain = providerCert, psSigner = signerInfoPointer });
            IntPtr providerData = AllocateStructure(new CRYPT_PROVIDER_DATA { cbStruct = Marshal.SizeOf<CRYPT_PROVIDER_DATA>(), csSigners = 1, pasSigners = signer, sftSystemTime = systemTime });
            lock (_States)
            {
                _States[providerData] = buffers;
            }

            return providerData;
        }

        /// <summary>Writes the Root stores' certificates to a temporary PEM file, as Windows trusts them.</summary>
        private static string WriteRootCertificates()
        {
            StringBuilder pem = new StringBuilder();
            foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                using (X509Store store = new X509Store(StoreName.Root, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        pem.AppendLine("-----BEGIN CERTIFICATE-----")
                            .AppendLine(Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks))
                            .AppendLine("-----END CERTIFICATE-----");
                    }
                }
            }

            string path = Path.GetTempFileName();
            File.WriteAllText(path, pem.ToString());
            return path;
        }

        private static int RunOsslsigncode(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("osslsigncode", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(startInfo))
            {
                process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
