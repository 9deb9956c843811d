/*
 * Request that names a certificate by thumbprint; its operation is fixed to
 * MSA_DSQ_GetCertificate.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public class GetCertificatePublicKeyRequest : BaseMsaRequest
    {
        public string Thumbprint { get; set; }
        public GetCertificatePublicKeyRequest() : base(MsaRegisteredOperation.MSA_DSQ_GetCertificate)
        {
        }
    }
}
