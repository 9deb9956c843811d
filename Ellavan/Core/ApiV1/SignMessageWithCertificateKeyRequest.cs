/*
 * Request for MSA_DSQ_EncryptMessage carrying a base64 message, a signature type and the DSQ
 * parameters object, all stored in Data.
 */
using Ellavan.Core.ApiV1.MSA.Entities;

namespace Ellavan.Core.ApiV1
{
    public class SignMessageWithCertificateKeyRequest : BaseMsaRequest
    {
        public SignMessageWithCertificateKeyRequest() : base(MsaRegisteredOperation.MSA_DSQ_EncryptMessage)
        { }

        /// <summary>
        /// The Data key differs from the property name: the value is stored under
        /// "MessageToEncrypt".
        /// </summary>
        public string MessageToEncryptBase64 { get => Get<string>("MessageToEncrypt"); set => Set("MessageToEncrypt", value); }
        public ESignatureType SignatureType { get => Get<ESignatureType>(nameof(SignatureType)); set => Set(nameof(SignatureType), value); }
        public BaseDSQParams DSQParams { get => Get<BaseDSQParams>(nameof(DSQParams)); set => Set(nameof(DSQParams), value); }
    }
}
