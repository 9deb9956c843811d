/*
 * Request for token signing that carries the thumbprint, PIN, signature type and Base64 token
 * directly, rather than in a nested parameter object.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public partial class SignTokenWithCertificateKeyRequest : BaseMsaRequest
    {
        public SignTokenWithCertificateKeyRequest() : base(MsaRegisteredOperation.MSA_DSQ_EncryptToken)
        {
        }

        public string CertificateThumbPrint { get; set; }
        public string CertificatePin { get; set; }
        public ESignatureType SignatureType { get; set; }
        public string Token { get; set; }
    }
}
