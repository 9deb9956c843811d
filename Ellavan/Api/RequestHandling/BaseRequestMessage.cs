/*
 * Request envelope that adds the requesting user's context to the shared message fields.
 */
using Ellavan.Api.Core;
using Ellavan.Core.Interfaces;

namespace Ellavan.Api.RequestHandling
{
    public class BaseRequestMessage : BaseMessage, IHasRequestUserContext
    {
        public virtual IRequestUserContext RequestUserContext { get; set; }
    }
}
