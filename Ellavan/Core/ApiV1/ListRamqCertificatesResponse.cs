/*
 * Response to MSA_DSQ_FindRAMQCertificateThumbPrints that holds the thumbprint list in Data.
 */
using Ellavan.Core.ApiV1.MSA.Entities;
using System.Collections.Generic;

namespace Ellavan.Core.ApiV1
{
    public class ListRamqCertificatesResponse : BaseMsaResponse
    {
        public ListRamqCertificatesResponse() : base(MsaRegisteredOperation.MSA_DSQ_FindRAMQCertificateThumbPrints)
        { }

        /// <summary>
        /// The Data key is the property name as spelled, "CertificateThumprints", so renaming the
        /// property changes the key written to Data.
        /// </summary>
        public List<CertificateThumbprint> CertificateThumprints
        {
            get
            {
                return Get<List<CertificateThumbprint>>(nameof(CertificateThumprints));
            }
            set
            {
                Set(nameof(CertificateThumprints), value);
            }
        }
    }
}
