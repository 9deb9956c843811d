/*
 * Request to sign a token with a certificate key, naming the certificate by thumbprint and PIN
 * along with the signature type. Each value is kept in Data under its property name.
 */
using Ellavan.Core.ApiV1.MSA.Entities;

namespace Ellavan.Core.ApiV1
{
    public class SignTokenWithCertificateKeyRequest : BaseMsaRequest
    {
        /// <summary>
        /// Uses the MSA_DSQ_EncryptToken operation; SignMessageWithCertificateKeyRequest uses
        /// MSA_DSQ_EncryptMessage.
        /// </summary>
        public SignTokenWithCertificateKeyRequest() : base(MsaRegisteredOperation.MSA_DSQ_EncryptToken)
        { }

        public ESignatureType SignatureType { get => Get<ESignatureType>(nameof(SignatureType)); set => Set(nameof(SignatureType), value); }
        public string Token { get => Get<string>(nameof(Token)); set => Set(nameof(Token), value); }
        /// <summary>
        /// Unlike the sign-message request, thumbprint and PIN sit directly in Data here rather
        /// than inside a BaseDSQParams object.
        /// </summary>
        public string CertificateThumbPrint { get => Get<string>(nameof(CertificateThumbPrint)); set => Set(nameof(CertificateThumbPrint), value); }
        public string CertificatePin { get => Get<string>(nameof(CertificatePin)); set => Set(nameof(CertificatePin), value); }
    }
}
