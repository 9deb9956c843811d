namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class GetCertificatePublicKeyRequestHandler
    {
        public static GetCertificatePublicKeyResponse Execute(GetCertificatePublicKeyRequest request)
        {
            GetCertificatePublicKeyResponse response = new GetCertificatePublicKeyResponse();
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = CertificateHelper.GetUserCertificate(request.Thumbprint);
            response.Expiration = cert.GetEffectiveDateString();
            response.Certificate = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);

            return response;
        }
    }
}
