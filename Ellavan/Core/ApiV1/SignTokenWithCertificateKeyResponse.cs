/*
 * Response to MSA_DSQ_EncryptToken that returns the produced signature through the Data entry
 * named Signature.
 */
namespace Ellavan.Core.ApiV1
{
    public class SignTokenWithCertificateKeyResponse : BaseMsaResponse
    {
        public SignTokenWithCertificateKeyResponse() : base(MsaRegisteredOperation.MSA_DSQ_EncryptToken)
        { }
        public string Signature { get => Get<string>(nameof(Signature)); set => Set(nameof(Signature), value); }
    }
}
