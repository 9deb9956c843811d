using Ellavan.Api.Core;

namespace Ellavan.Api.RequestHandling
{
    /// <summary>
    /// Base for responses. It adds optional overrides for the raw HTTP content type and body.
    /// </summary>
    public class BaseResponseMessage : BaseMessage
    {
        /// <summary>
        /// If set, this should be an explicit Raw HTTP ContentType for Responses of this instance to use instead of 
        /// the Request HTTP Content Type or specified PreferredOutputFormat.
        /// </summary>
        public virtual string OverrideHttpContentType { get; set; }
        public virtual string OverrideRawHttpContentToSend { get; set; }
    }
}
