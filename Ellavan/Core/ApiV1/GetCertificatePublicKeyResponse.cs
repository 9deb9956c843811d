/*
 * Response to MSA_DSQ_GetCertificate with Expiration and Certificate, both kept as strings in
 * Data; assigning null to either leaves any earlier value in place.
 */
namespace Ellavan.Core.ApiV1
{
    public class GetCertificatePublicKeyResponse : BaseMsaResponse
    {
        public GetCertificatePublicKeyResponse() : base(MsaRegisteredOperation.MSA_DSQ_GetCertificate)
        { }

        public string Expiration { get => Get<string>(nameof(Expiration)); set => Set(nameof(Expiration), value); }

        public string Certificate { get => Get<string>(nameof(Certificate)); set => Set(nameof(Certificate), value); }
    }
}
