/*
 * Operation codes with Unknown as zero and the rest from 20 to 26.
 */
namespace Ellavan.Core.ApiV1
{
    public enum MsaRegisteredOperation
    {
        Unknown = 0,
        MSA_DSQ_GetCertificate = 20,
        MSA_DSQ_EncryptMessage = 21,
        MSA_InitializeMSA = 22,
        MSA_DSQ_FindRAMQCertificateThumbPrints = 23,
        /// <summary>
        /// Value 24 has no member between these two.
        /// </summary>
        SendToMSA = 25,
        MSA_DSQ_EncryptToken = 26
    }
}
