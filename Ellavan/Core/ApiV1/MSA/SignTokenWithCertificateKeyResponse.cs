/*
 * Reply to token signing; Signature holds the signed XML produced for the token.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public class SignTokenWithCertificateKeyResponse : BaseMsaResponse
    {
        public SignTokenWithCertificateKeyResponse() : base(MsaRegisteredOperation.MSA_DSQ_EncryptToken)
        {
        }

        public string Signature { get; set; }
    }
}
