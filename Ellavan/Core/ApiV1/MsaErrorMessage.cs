/*
 * Error entry for MSA messages; the constructor fills the French text, type and code, while
 * MessageEN stays null until set.
 */
namespace Ellavan.Core.ApiV1
{
    public class MsaErrorMessage
    {
        public MsaErrorMessage(string errorFr = null, string type = null, string code = null)
        {
            MessageFR = errorFr;
            Type = type;
            Code = code;
        }
        public string Code { get; set; }
        public string MessageFR { get; set; }
        public string MessageEN { get; set; }
        public string Type { get; set; }
    }
}
