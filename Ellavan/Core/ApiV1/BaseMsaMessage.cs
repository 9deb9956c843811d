/*
 * Keeps every field of an MSA message in one string-keyed dictionary, so Data is what gets
 * serialized. The typed properties here and in subclasses read and write through Get and Set and
 * are JSON-ignored, so no field is written twice.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Ellavan.Core.ApiV1
{
    public class BaseMsaMessage
    {
        public BaseMsaMessage(MsaRegisteredOperation operation)
        {
            Data = new Dictionary<string, object>();
            // Operation and an empty error list go into Data at construction, before any subclass
            // constructor adds its own fields.
            Set(nameof(Operation), operation);
            Set(nameof(Errors), new List<MsaErrorMessage>());
        }
        public Dictionary<string, object> Data { get; set; }

        [JsonIgnore]
        public List<MsaErrorMessage> Errors => Get<List<MsaErrorMessage>>(nameof(Errors));

        [JsonIgnore]
        public MsaRegisteredOperation Operation => Get<MsaRegisteredOperation>(nameof(Operation));

        public T Get<T>(string field)
        {
            return MessageHelper.GetValue<T>(Data, field);
        }

        public void Set<T>(string field, T value)
        {
            // Null values are skipped, so Set("Thumbprint", null) after Set("Thumbprint", "abc")
            // leaves "abc" in Data.
            if (value == null) return;
            if (Data.ContainsKey(field))
            {
                Data[field] = value;
            }
            else
            {
                Data.Add(field, value);
            }
        }
    }
}
