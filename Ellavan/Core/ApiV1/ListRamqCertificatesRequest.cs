/*
 * Request for MSA_DSQ_FindRAMQCertificateThumbPrints; it adds no fields beyond the operation and
 * MessageID.
 */
namespace Ellavan.Core.ApiV1
{
    public class ListRamqCertificatesRequest : BaseMsaRequest
    {
        public ListRamqCertificatesRequest() : base(MsaRegisteredOperation.MSA_DSQ_FindRAMQCertificateThumbPrints)
        { }
    }
}
