/*
 * Reply to message signing; EncryptedMessage holds the signed XML text.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public class SignMessageWithCertificateKeyResponse : BaseMsaResponse
    {
        public SignMessageWithCertificateKeyResponse() : base(MsaRegisteredOperation.MSA_DSQ_EncryptMessage)
		{ }

        public string EncryptedMessage { get; set; }
    }
}
