/*
 * Optional port setting, together with the file name it is stored under.
 */
namespace Ellavan.Core.ApiV1.MSA.Entities
{
    public class DynamicPortConfig
    {
        public static string FileName = "MSA_DynamicPortConfig.txt";
        public int? Port { get; set; }
    }
}
