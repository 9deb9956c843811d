/*
 * Message pair for the /api/MSAGetInstance route. The request sends the MSA id and an optional
 * session. The response says whether the instance is single-channel and gives separate internal
 * and external RabbitMQ URLs.
 */
using Ellavan.Api.RequestHandling;
using Ellavan.Core.Interfaces;
using ServiceStack;
namespace MSA.RabbitMQEndPointSelection.Messages
{
    [Route("/api/MSAGetInstance")]
    public class MSAGetInstanceMSARequest : BaseRequestMessage, IReturn<MSAGetInstanceMSAResponse>, IHasRequestUserContext
    {
        /// <summary>
        /// MSA ID is the unique id identifying each computer
        /// </summary>
        public virtual string msaId { get; set; }
        /// <summary>
        /// Nullable, so the request can be sent without a session.
        /// </summary>
        public virtual int? sessionId { get; set; }
    }

    public class MSAGetInstanceMSAResponse : BaseResponseMessage
    {
        public virtual bool IsSingleChannelMSA { get; set; }

        public virtual string RabbitMQInternalUrl { get; set; }

        public virtual string RabbitMQExternalUrl { get; set; }
    }
}
