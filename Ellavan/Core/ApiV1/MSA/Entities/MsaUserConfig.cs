/*
 * Per-clinic settings (acronym, domain and an optional flag), plus their file name.
 */
namespace Ellavan.Core.ApiV1.MSA.Entities
{
    public class MsaUserConfig
    {
        public static string FileName = "MSA_ClinicConfig.txt";
        public string Acronym { get; set; }
        public string Domain { get; set; }
        public bool? UseRITM { get; set; }
    }
}
