/*
 * Per-computer MSA settings with a nullable identifier and two session flags, plus their file
 * name.
 */
using System;

namespace Ellavan.Core.ApiV1.MSA.Entities
{
    public class MsaComputerConfig
    {
        public static string FileName = "MSA_Config.txt";
        public Guid? MSA_ID { get; set; }
        public bool? IsSessionSpecific { get; set; }
        public bool? IsClinicAcronymSessionSpecific { get; set; }
    }
}
