namespace Ellavan.Core.ApiV1.MSA
{
    public partial class SignMessageWithCertificateKeyRequest : BaseMsaRequest
    {
        public SignMessageWithCertificateKeyRequest() : base()
        {
            this.Operation = MsaRegisteredOperation.MSA_DSQ_EncryptMessage;
        }

        public DsqParams DSQParams { get; set; }
        public string MessageToEncryptBase64 { get; set; }
        public ESignatureType SignatureType { get; set; }
    }
}
