/*
 * Response base that only passes its operation to the shared dictionary-backed message.
 */
namespace Ellavan.Core.ApiV1
{
    public class BaseMsaResponse : BaseMsaMessage
    {
        public BaseMsaResponse(MsaRegisteredOperation operation) : base(operation)
        {
        }
    }
}
