/*
 * An MsaException with an empty message, so it marks throttling by its type alone.
 */
namespace Ellavan.Core.ApiV1.MSA.Entities.Exceptions
{
    public class ThrottleException : Ellavan.Core.ApiV1.MSA.Exceptions.MsaException
    {
        public ThrottleException() : base("")
        {
        }
    }
}
