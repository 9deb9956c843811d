/*
 * MSA error raised for an unhandled signature type, tagged with the code
 * NotSupportedSignatureType.
 */
namespace Ellavan.Core.ApiV1.MSA.Entities.Exceptions
{
    public class NotSupportedSignatureTypeException : Ellavan.Core.ApiV1.MSA.Exceptions.MsaException
    {
        public NotSupportedSignatureTypeException(string message) : 
            base(message, "NotSupportedSignatureType")
        {
        }
    }
}
