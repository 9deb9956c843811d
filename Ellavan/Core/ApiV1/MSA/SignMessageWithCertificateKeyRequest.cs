/*
 * Request for the message-signing operation: Base64 content, a signature type, and DSQ parameters
 * that supply the certificate thumbprint and PIN.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public partial class SignMessageWithCertificateKeyRequest : BaseMsaRequest
    {
        public SignMessageWithCertificateKeyRequest() : base(MsaRegisteredOperation.MSA_DSQ_EncryptMessage)
        {
        }

        public BaseDSQParams DSQParams { get; set; }
        public string MessageToEncryptBase64 { get; set; }
        public ESignatureType SignatureType { get; set; }
    }
}
