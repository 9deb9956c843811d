/*
 * Request for the MSA_DSQ_GetCertificate operation, carrying the certificate thumbprint as the
 * Thumbprint entry of Data.
 */
namespace Ellavan.Core.ApiV1
{
    public class GetCertificatePublicKeyRequest : BaseMsaRequest
    {
        public GetCertificatePublicKeyRequest() : base(MsaRegisteredOperation.MSA_DSQ_GetCertificate)
        { }

        public string Thumbprint { get => Get<string>(nameof(Thumbprint)); set => Set(nameof(Thumbprint), value); }
    }
}
