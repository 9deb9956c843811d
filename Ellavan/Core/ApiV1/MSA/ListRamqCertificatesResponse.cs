/*
 * Reply to the listing operation, holding one CertificateThumbprint per matching certificate in
 * the user's store.
 */
using Ellavan.Core.ApiV1.MSA.Entities;
using System.Collections.Generic;

namespace Ellavan.Core.ApiV1.MSA
{
    public class ListRamqCertificatesResponse : BaseMsaResponse
    {
        public ListRamqCertificatesResponse() : base(MsaRegisteredOperation.MSA_DSQ_FindRAMQCertificateThumbPrints) { }

        public List<CertificateThumbprint> CertificateThumprints { get; set; }
    }
}
