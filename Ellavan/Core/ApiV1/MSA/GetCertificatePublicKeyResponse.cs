/*
 * Reply for the same operation, carrying the certificate's simple name and expiration text.
 */
namespace Ellavan.Core.ApiV1.MSA
{
    public class GetCertificatePublicKeyResponse : BaseMsaResponse
    {
        public GetCertificatePublicKeyResponse() : base(MsaRegisteredOperation.MSA_DSQ_GetCertificate)
        {
        }
        public string Certificate { get; set; }
        public string Expiration { get; set; }
    }
}
