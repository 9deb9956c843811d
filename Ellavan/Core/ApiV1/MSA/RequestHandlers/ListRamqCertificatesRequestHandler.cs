/*
 * Wraps the current user's matching certificates in a response; the request carries no filters and
 * is not read.
 */
namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class ListRamqCertificatesRequestHandler
    {
        public static ApiV1.ListRamqCertificatesResponse Execute(ApiV1.ListRamqCertificatesRequest request)
        {
            return new ApiV1.ListRamqCertificatesResponse()
            {
                CertificateThumprints = CertificateHelper.ListUserDsqCertificates()
            };
        }
    }
}
