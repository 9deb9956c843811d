/*
 * Request base that stores a new random MessageID in Data at construction, so each request
 * instance carries its own id.
 */
using Newtonsoft.Json;
using System;

namespace Ellavan.Core.ApiV1
{
    public class BaseMsaRequest : BaseMsaMessage
    {
        public BaseMsaRequest(MsaRegisteredOperation operation) : base(operation)
        {
            Set(nameof(MessageID), Guid.NewGuid());
        }

        [JsonIgnore]
        public Guid MessageID => Get<Guid>(nameof(MessageID));
    }

}
