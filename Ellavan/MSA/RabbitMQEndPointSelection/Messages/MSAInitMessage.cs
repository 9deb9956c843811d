using Ellavan.Api.RequestHandling;
using Ellavan.Core.Interfaces;
using ServiceStack;
using System.Collections.Generic;
namespace MSA.RabbitMQEndPointSelection.Messages
{

    /// <summary>
    /// Init call sent with this computer's msaId, an optional session and the agent version.
    /// </summary>
    [Route("/api/MSAinit")]
    public class MSAInitRequest : BaseRequestMessage, IReturn<MSAInitResponse>, IHasRequestUserContext
    {
        /// <summary>
        /// MSA ID is the unique id identifying each computer
        /// </summary>
        public virtual string msaId { get; set; }

        /// <summary>
        /// Implemented for multiple concurrent sessions. Signin uses session.
        /// </summary>
        public virtual int? sessionId { get; set; }

        public virtual string clientTag { get; set; }

        public virtual string MsaVersion { get; set; }
    }

    /// <summary>
    /// MSAinitResponse
    /// </summary>
    public class MSAInitResponse : BaseResponseMessage
    {
        public virtual string RabbitMQUrl { get; set; }  // Obsolete! Do not use! Use RabbitMQUrls instead

        /// <summary>
        /// Endpoint list to read instead of the single RabbitMQUrl above; it may hold several
        /// broker URLs.
        /// </summary>
        public virtual List<string> RabbitMQUrls { get; set; }
    }
}
