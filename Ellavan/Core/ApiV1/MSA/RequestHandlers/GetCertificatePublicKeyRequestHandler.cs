/*
 * Looks up the certificate for the requested thumbprint and returns its expiration text; the
 * Certificate property receives the subject's simple name. A missing certificate throws
 * PublicCertificateNotAvailableException to the caller.
 */
namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class GetCertificatePublicKeyRequestHandler
    {
        public static ApiV1.GetCertificatePublicKeyResponse Execute(ApiV1.GetCertificatePublicKeyRequest request)
        {
            ApiV1.GetCertificatePublicKeyResponse response = new ApiV1.GetCertificatePublicKeyResponse();
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = CertificateHelper.GetUserCertificate(request.Thumbprint);
            response.Expiration = cert.GetExpirationDateString();
            response.Certificate = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);

            return response;
        }
    }
}
