/*
 * MSA error for a thumbprint with no installed certificate; the French message embeds the
 * thumbprint, and the code is PublicCertificateNotAvailable.
 */
namespace Ellavan.Core.ApiV1.MSA.Entities.Exceptions
{
    public class PublicCertificateNotAvailableException : Ellavan.Core.ApiV1.MSA.Exceptions.MsaException
    {
        public PublicCertificateNotAvailableException(string thumbPrint) : 
            base($"CERT01 - Le certificat de la clé DSQ configuré dans ELLAVAN n'est pas installé sur le poste. Clé: {thumbPrint}",
                "PublicCertificateNotAvailable")
        {
        }
    }
}
