/*
 * Message pair for the /api/MSAConnectionSuccess route that reports which server the MSA last
 * connected to, along with its id and session. The response adds nothing to the base envelope.
 */
using Ellavan.Api.RequestHandling;
using Ellavan.Core.Interfaces;
using ServiceStack;
namespace MSA.RabbitMQEndPointSelection.Messages
{
    [Route("/api/MSAConnectionSuccess")]
    public class MSAConnectionSuccessRequest : BaseRequestMessage, IReturn<MSAConnectionSuccessResponse>, IHasRequestUserContext
    {
        public virtual string msaId { get; set; }

        /// <summary>
        /// Typed long here, whereas the other MSA requests use int for sessionId.
        /// </summary>
        public virtual long? sessionId { get; set; }

        public virtual string LastSuccessfullConnectionServer { get; set; }
    }

    public class MSAConnectionSuccessResponse : BaseResponseMessage
    {
    }
}
