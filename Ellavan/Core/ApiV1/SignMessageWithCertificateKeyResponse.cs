/*
 * Response to MSA_DSQ_EncryptMessage whose single field, EncryptedMessage, is read from and
 * written to the Data entry of the same name.
 */
namespace Ellavan.Core.ApiV1
{
    public class SignMessageWithCertificateKeyResponse :BaseMsaResponse
    {
        public SignMessageWithCertificateKeyResponse() : base(MsaRegisteredOperation.MSA_DSQ_EncryptMessage)
        { }
        /// <summary>
        /// HL7 Message
        /// </summary>
        public string EncryptedMessage { get => Get<string>(nameof(EncryptedMessage)); set => Set(nameof(EncryptedMessage), value); }
    }
}
