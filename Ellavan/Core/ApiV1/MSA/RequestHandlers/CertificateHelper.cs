/*
 * Finds personal certificates in the current user's store and signs text with them. ApplySignature
 * looks up the certificate by thumbprint, then silently opens its key container with the PIN and
 * attaches that unlocked provider to the certificate. It then hands the certificate to the signer
 * chosen by the signature type. Failures become MsaExceptions whose codes distinguish a missing
 * certificate, a disconnected or locked key, a read error, an unsupported type and a signing
 * error.
 */
using Ellavan.Core.ApiV1.MSA.Core;
using Ellavan.Core.ApiV1.MSA.Entities;
using Ellavan.Core.ApiV1.MSA.Entities.Exceptions;
using Ellavan.Core.ApiV1.MSA.Exceptions;
using Ellavan.Core.ApiV1.MSA.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class CertificateHelper
    {
        public static string ApplySignature(string certificateThumbPrint, string pin, ESignatureType signatureType, string tokenToEncrypt)
        {
            // Lookup and PIN unlocking run outside the try, so their MsaExceptions reach the
            // caller directly, without the Signature prefix.
            var x509Certificate2 = GetUserCertificate(certificateThumbPrint)
                .GetPrivateKey(pin);

            string xmlesponse;
            try
            {
                // Each signer returns an XML node whose OuterXml is the result; an unknown type
                // throws NotSupportedSignatureTypeException, which the first catch passes on
                // unchanged.
                switch (signatureType)
                {
                    case ESignatureType.Signature_S:
                        xmlesponse = Signature_S
                            .SignCompleteSoapRequest_Deprecated(x509Certificate2, tokenToEncrypt)
                            .OuterXml;
                        break;
                    case ESignatureType.Signature_S_ControlAckHash:
                        xmlesponse = Signature_S
                            .SignControlActShaHash(x509Certificate2, tokenToEncrypt)
                            .OuterXml;
                        break;
                    case ESignatureType.Signature_I:
                        xmlesponse = Signature_I
                            .Sign(x509Certificate2, tokenToEncrypt)
                            .OuterXml;
                        break;
                    default:
                        throw new NotSupportedSignatureTypeException($"Unsupported SignatureType: {signatureType}");
                }
            }
            catch (MsaException se)
            {
                throw se;
            }
            catch (Exception e)
            {
                // Other signer failures are wrapped, e.g. "Signature : Signature_I", a newline,
                // then the inner message, with a null code.
                throw new MsaException("Signature : " + signatureType.ToString() + " " + Environment.NewLine +
                    e.Message);
            }

            return xmlesponse;
        }

        /// <summary>
        /// Searches CurrentUser\My with validOnly false, so expired or untrusted certificates still
        /// match; the first match is returned, and the store is closed on every path, including the
        /// not-found throw.
        /// </summary>
        public static X509Certificate2 GetUserCertificate(string thumbPrint)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                if (store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false).Count == 0)
                {
                    throw new PublicCertificateNotAvailableException(thumbPrint);
                }

                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false)[0];
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// A null certificate gives CERT01 with no thumbprint; a key that is missing, not read
        /// within 8 seconds, or not an RSACryptoServiceProvider gives KEY01. Otherwise the PIN is
        /// set on a new silent context, which is stored on the certificate, and the same instance
        /// is returned.
        /// </summary>
        private static X509Certificate2 GetPrivateKey(this X509Certificate2 certificate, string pin)
        {
            if (certificate == null)
            {
                throw new PublicCertificateNotAvailableException(null);
            }

            var rsaCryptoServiceProvider = GetPrivateKey(certificate);

            if (rsaCryptoServiceProvider == null)
            {
                throw new MsaException("KEY01 - DSQ USB Key not Connected", "KeyNotConnected");
            }

            try
            {
                var providerHandle = IntPtr.Zero;
                // A null pin throws here and ends up as KEY03 through the catch below.
                var pinBuffer = Encoding.ASCII.GetBytes(pin);

                SafeNativeMethods.Execute(() => SafeNativeMethods.CryptAcquireContext(
                    ref providerHandle,
                    rsaCryptoServiceProvider.CspKeyContainerInfo.KeyContainerName,
                    rsaCryptoServiceProvider.CspKeyContainerInfo.ProviderName,
                    rsaCryptoServiceProvider.CspKeyContainerInfo.ProviderType,
                    SafeNativeMethods.CryptContextFlags.Silent));

                SafeNativeMethods.Execute(() => SafeNativeMethods.CryptSetProvParam(
                    providerHandle,
                    SafeNativeMethods.CryptParameter.KeyExchangePin,
                    pinBuffer,
                    0));

                // Attaching the provider handle to the certificate context makes later private-key
                // use of this certificate go through the PIN-unlocked provider.
                SafeNativeMethods.Execute(() => SafeNativeMethods.CertSetCertificateContextProperty(
                    certificate.Handle,
                    SafeNativeMethods.CertificateProperty.CryptoProviderHandle,
                    0,
                    providerHandle));
            }
            catch (Exception e)
            {
                // Case-insensitive "maximum" together with " PIN" (leading space) gives KeyLocked,
                // e.g. "...maximum ... PIN ..."; any other failure gives ClearNIPCache.
                if (e.Message.ToLower().Contains("maximum") && e.Message.ToUpper().Contains(" PIN"))
                {
                    throw new MsaException("KEY02 - USB Key locked, too many attemps", "KeyLocked");
                }
                else
                {
                    throw new MsaException("KEY03 - Invalid NIP or USB Key Read Error", "ClearNIPCache");
                }
            }

            X509Certificate2 updatedCertificate = certificate;
            return updatedCertificate;
        }

        /// <summary>
        /// Reads PrivateKey on a worker task and waits at most 8000 ms; a timeout, an exception or
        /// a non-RSACryptoServiceProvider key all yield null.
        /// </summary>
        private static RSACryptoServiceProvider GetPrivateKey(X509Certificate2 certificate)
        {
            RSACryptoServiceProvider getPrivateKeyResult = null;

            using (ManualResetEvent resetEvent = new ManualResetEvent(false))
            {
                Task.Run(() =>
                {
                    try
                    {
                        getPrivateKeyResult = certificate.PrivateKey as RSACryptoServiceProvider;
                    }
                    catch (Exception) { }
                    resetEvent.Set();
                });

                resetEvent.WaitOne(8000);
            }

            return getPrivateKeyResult;
        }

        /// <summary>
        /// Returns every certificate in CurrentUser\My whose issuer name contains a listed
        /// substring (case-sensitive), with its simple name, thumbprint and local expiration text;
        /// with no match the list is empty.
        /// </summary>
        public static List<CertificateThumbprint> ListUserDsqCertificates()
        {
            List<CertificateThumbprint> cert_thumbptint = new List<CertificateThumbprint>();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                string[] ramqIssuer =
                {
                    "RAMQ",
                    "AC Emettrice Dev",
                    "AC Emettrice Prod",
                    "AC SecurSante"
                };
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (ramqIssuer.Any(x => cert.IssuerName.Name.Contains(x)))
                        cert_thumbptint.Add(new CertificateThumbprint()
                        {
                            CertificateName = cert.GetNameInfo(X509NameType.SimpleName, false),
                            ThumbPrint = cert.Thumbprint,
                            Expiration = cert.GetExpirationDateString()
                        });
                }
            }
            finally
            {
                store.Close();
            }
            return cert_thumbptint;
        }
    }
}
