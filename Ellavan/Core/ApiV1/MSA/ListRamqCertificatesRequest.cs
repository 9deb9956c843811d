/*
 * Parameterless request whose only content is the certificate-listing operation.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public class ListRamqCertificatesRequest : BaseMsaRequest
    {
        public ListRamqCertificatesRequest() : base(MsaRegisteredOperation.MSA_DSQ_FindRAMQCertificateThumbPrints)
        {
        }
    }
}
