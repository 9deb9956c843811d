namespace Ellavan.Core.ApiV1.MSA.Entities.Exceptions
{
    public class ThrolleException : Ellavan.Core.ApiV1.MSA.Exceptions.MsaException
    {
        public ThrolleException() : base("")
        {
        }
    }
}
