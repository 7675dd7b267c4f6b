/*
 * Reads the Authenticode signers of an existing file through WinVerifyTrust and returns one
 * SigningInfo per signer certificate found. The constructor only checks the path. GetSigningInfo
 * builds the WinTrust structures in unmanaged memory and makes one call to verify the file and
 * learn how many secondary signatures it has. It then verifies each signature by index, walks that
 * pass's signers to collect certificate, timestamp and hash algorithm, and closes the pass's state
 * data in a finally block. A nonzero status from any verify call throws ExternalException, so no
 * list is returned.
 */
using Torritix.Asimov.FrameworkCore.Unmanaged;
using Torritix.Asimov.Interop;
using static Torritix.Asimov.Interop.Global;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.Asimov.Verification
{
    ///<summary>Class to read signing information from signed executables.</summary>
    internal sealed class Authenticode
    {
        private readonly string _PathName;
        /// <summary>
        /// A null path throws ArgumentNullException and a path that File.Exists rejects throws
        /// ArgumentException, so every instance holds a path that existed at construction.
        /// </summary>
        public Authenticode(string strPathName)
        {
            if (strPathName == null)
            {
                throw new ArgumentNullException("strPathName");
            }

            if (!File.Exists(strPathName))
            {
                throw new ArgumentException("File '" + strPathName + "' does not exists");
            }

            _PathName = strPathName;
        }

        ///<summary>Gets multiple signature info from a signed executable.</summary>
        public List<SigningInfo> GetSigningInfo()
        {
            var trustInfo = new List<SigningInfo>();

            // Initialize the WINTRUST_FILE_INFO structure.
            using var gpFilePath = new HGlobalString(_PathName);
            // The file info points at the path string in gpFilePath; both are using declarations,
            // so they stay allocated until the method returns, after every WinVerifyTrust call.
            using var fileInfo = new HGlobalStructure<WINTRUST_FILE_INFO>(val => val.cbStruct, new()
            {
                pcwszFilePath = gpFilePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero,
            });

            // The first call only asks for the count of secondary signatures; the loop later
            // switches the flags to verify one index at a time.
            var signatureSettings = new WINTRUST_SIGNATURE_SETTINGS()
            {
                dwIndex = 0,
                dwFlags = 0x00000002 /* WSS_GET_SECONDARY_SIG_COUNT */,
                cSecondarySigs = 0,
                dwVerifiedSigIndex = 0,
                pCryptoPolicy = IntPtr.Zero,
            };

            using var gpSignatureSettings = Environment.OSVersion.Version > new Version(6, 2, 0, 0) ?
                (UnmanagedBuffer)new HGlobalStructure<WINTRUST_SIGNATURE_SETTINGS>(val => val.cbStruct, ref signatureSettings) :
                new HGlobalBuffer(0);

            // Initialize the WinVerifyTrust input data structure.
            //initialize the WINTRUST_DATA struct
            var trustData = new WINTRUST_DATA()
            {
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = 2 /* WTD_UI_NONE */,
                fdwRevocationChecks = 0x00000001 /* WTD_REVOKE_WHOLECHAIN */,
                dwUnionChoice = 1 /* WTD_CHOICE_FILE */,
                pFile = fileInfo,
                dwStateAction = 0 /* WTD_STATEACTION_IGNORE */,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = 0x00001000 /* WTD_CACHE_ONLY_URL_RETRIEVAL */,
                dwUIContext = 0 /* WTD_UICONTEXT_EXECUTE */,
                pSignatureSettings = gpSignatureSettings,
            };

            // trustData is a managed copy: the loop changes it and pushes each change with Update
            // before the next call, and AsStructure reads back what a call wrote.
            using var wintrustData = new HGlobalStructure<WINTRUST_DATA>(val => val.cbStruct, ref trustData);

            //Allocate policy GUID HGlobalBuffer
            Guid guidAction = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            using var gpGuidAction = new HGlobalBuffer(guidAction.ToByteArray());

            //make a call to WinVerifyTrust with INVALID_HANDLE_VALUE hwnd so that there will be no dialogs displayed
            int lStatus = WinTrust.WinVerifyTrust(Global.INVALID_HANDLE_VALUE, gpGuidAction, wintrustData);

            // A nonzero status here, such as for a file whose signature does not verify, throws
            // with that status as the error code.
            if (lStatus != 0)
            {
                throw new ExternalException("WinVerifyTrust failed", lStatus);
            }

            // After the first call the settings structure holds cSecondarySigs, so it is read back
            // before the loop count is set.
            if (gpSignatureSettings != IntPtr.Zero)
            {
                // Modern Windows Version are able to access WINTRUST_SIGNATURE_SETTINGS
                signatureSettings = ((HGlobalStructure<WINTRUST_SIGNATURE_SETTINGS>)gpSignatureSettings).AsStructure();
            }

            // One pass per signature, the primary plus each secondary. With cSecondarySigs of 2
            // the loop runs for indices 0, 1 and 2; without the settings structure the count stays
            // 0 and one pass runs.
            for (int sigCounter = signatureSettings.cSecondarySigs + 1, i = 0; i < sigCounter; i++)
            {
                if (gpSignatureSettings != IntPtr.Zero)
                {
                    //fetch the ith signature information
                    signatureSettings.dwIndex = i;
                    signatureSettings.dwFlags = 0x00000001; /* WSS_VERIFY_SPECIFIC */
                    ((HGlobalStructure<WINTRUST_SIGNATURE_SETTINGS>)gpSignatureSettings).Update(ref signatureSettings);
                }
                // The verify action keeps state data so the provider data can be read afterwards;
                // clearing the handle makes each pass start without earlier state.
                trustData.dwStateAction = 1; /* WTD_STATEACTION_VERIFY */
                trustData.hWVTStateData = IntPtr.Zero;
                wintrustData.Update(ref trustData);

                //fetch the ith signature
                lStatus = WinTrust.WinVerifyTrust(Global.INVALID_HANDLE_VALUE, gpGuidAction, wintrustData);

                // The finally block closes the state opened by this pass even when the status
                // check or the marshaling throws.
                try
                {
                    if (lStatus != 0)
                    {
                        throw new ExternalException(string.Format("WinVerifyTrust for signature index {0}", i), lStatus);
                    }

                    // Fetch application defined data
                    trustData = wintrustData.AsStructure();

                    //Get the state data
                    IntPtr pWTStateData = WinTrust.WTHelperProvDataFromStateData(trustData.hWVTStateData);

                    var providerData = (CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(pWTStateData, typeof(CRYPT_PROVIDER_DATA));

                    // Get signer information.
                    for (int signerElementIndex = 0; signerElementIndex < providerData.csSigners; signerElementIndex++)
                    {
                        // Get signing cert info.
                        IntPtr pSigner = WinTrust.WTHelperGetProvSignerFromChain(pWTStateData, signerElementIndex, false, 0);

                        var signerProviderSigner = (CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(pSigner, typeof(CRYPT_PROVIDER_SGNR));
                        var signerInfoStructure = (CMSG_SIGNER_INFO)Marshal.PtrToStructure(signerProviderSigner.psSigner, typeof(CMSG_SIGNER_INFO));

                        // Get the hash algorithm
                        string hashAlgorithm = null;
                        // The hash algorithm stays null when no object identifier is present;
                        // otherwise the OID string is mapped to its friendly name.
                        if (signerInfoStructure.HashAlgorithm.pszObjId != IntPtr.Zero)
                        {
                            if (Marshal.PtrToStringAnsi(signerInfoStructure.HashAlgorithm.pszObjId) is string objectId)
                            {
                                hashAlgorithm = new Oid(objectId).FriendlyName;
                            }
                        }

                        // Get the timestamp
                        DateTime timestamp;
                        // When no timestamp is present, the verify time equals the system time,
                        // so a value that differs in either half is a timestamp.
                        if (signerProviderSigner.sftVerifyAsOf.dwHighDateTime != providerData.sftSystemTime.dwHighDateTime ||
                            signerProviderSigner.sftVerifyAsOf.dwLowDateTime != providerData.sftSystemTime.dwLowDateTime)
                        {
                            // The two 32-bit halves form a FILETIME; the low half is cast to uint
                            // so it is not sign-extended. With high 1 and low -1 this gives
                            // 0x1FFFFFFFF, where the plain int would make the OR give -1.
                            timestamp = DateTime.FromFileTime((long)signerProviderSigner.sftVerifyAsOf.dwHighDateTime << 32 | (uint)signerProviderSigner.sftVerifyAsOf.dwLowDateTime);
                        }
                        else
                        {
                            // This is the system time. Timestamp wasn't present.
                            timestamp = default(DateTime);
                        }

                        ////////////////
                        // GET CERT
                        ////////////////
                        var cert = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(WinTrust.WTHelperGetProvCertFromChain(pSigner, 0), typeof(CRYPT_PROVIDER_CERT));

                        // Only a certificate structure with a nonzero size becomes an
                        // X509Certificate2 in the list; other signers are skipped.
                        if (cert.cbStruct > 0)
                        {
                            var certificate = new X509Certificate2(cert.pCert);
                            trustInfo.Add(new SigningInfo(certificate, timestamp, hashAlgorithm));
                        }
                    }
                }
                finally
                {
                    //free context
                    trustData.dwStateAction = 2; /* WTD_STATEACTION_CLOSE */
                    // Setting the close action and pushing it releases the state data opened by
                    // this pass's verify call.
                    wintrustData.Update(ref trustData);
                    WinTrust.WinVerifyTrust(Global.INVALID_HANDLE_VALUE, gpGuidAction, wintrustData);
                }
            }

            return trustInfo;
        }
    }
}
