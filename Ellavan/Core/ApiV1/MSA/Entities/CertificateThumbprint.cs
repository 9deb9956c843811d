/*
 * Plain data holder for a certificate's display name, thumbprint and expiration text.
 */
namespace Ellavan.Core.ApiV1.MSA.Entities
{
    public  class CertificateThumbprint
    {
        public string CertificateName { get; set; }
        public string ThumbPrint { get; set; }
        public string Expiration { get; set; }

    }
}
