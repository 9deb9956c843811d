namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class ListRamqCertificatesRequestHandler
    {
        public static ListRamqCertificatesResponse Execute(ListRamqCertificatesRequest request)
        {
            return new ListRamqCertificatesResponse()
            {
                CertificateThumprints = CertificateHelper.ListUserDsqCertificates()
            };
        }
    }
}
