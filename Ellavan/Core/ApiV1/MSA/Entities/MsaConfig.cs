/*
 * Groups the computer, user and port settings. Both getters return null when their section or
 * value is missing, and the identifier uses Guid's default hyphenated format.
 */
namespace Ellavan.Core.ApiV1.MSA.Entities
{
    public class MsaConfig
    {
        public MsaComputerConfig msaComputerConfig { get; set; }
        public MsaUserConfig msaUserConfig { get; set; }
        public DynamicPortConfig DynamicPortConfig { get; set; }

        public string GetMSAId()
        {
            return msaComputerConfig?.MSA_ID?.ToString();
        }

        public string GetClientTag()
        {
            return msaUserConfig?.Acronym;
        }
    }
}
