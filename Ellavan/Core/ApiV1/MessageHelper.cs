using Ellavan.Core.ApiV1.MSA;
using Ellavan.Core.ApiV1.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ellavan.Core.ApiV1
{
    /// <summary>
    /// Message plumbing shared by the agent and its requesters: typed reads of a message's Data, and
    /// the encryption of message bodies on the bus. A body is the message as JSON (NewtonsoftSerializer)
    /// under AES-256-CBC with a random IV in front; the key is the SHA-256 of the agent's MSA_ID, which
    /// both ends read from the agent's computer configuration.
    /// </summary>
    public static class MessageHelper
    {
        /// <summary>
        /// The Data value as <typeparamref name="T"/>: as stored, or, after a JSON round trip has turned
        /// it into another type (a long, a JObject...), converted back through JSON; default when absent.
        /// </summary>
        public static T GetValue<T>(Dictionary<string, object> data, string field)
        {
            if (data == null || !data.TryGetValue(field, out var value) || value == null)
            {
                return default(T);
            }

            if (value is T typed)
            {
                return typed;
            }

            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        public static byte[] EncryptMessage<T>(T message)
        {
            using (var aes = CreateAes())
            using (var output = new MemoryStream())
            {
                aes.GenerateIV();
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var json = Encoding.UTF8.GetBytes(NewtonsoftSerializer.SerializeToString(message));
                    crypto.Write(json, 0, json.Length);
                }
                return output.ToArray();
            }
        }

        public static string DecryptMessage(byte[] body)
        {
            using (var aes = CreateAes())
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(body, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var json = decryptor.TransformFinalBlock(body, iv.Length, body.Length - iv.Length);
                    return Encoding.UTF8.GetString(json);
                }
            }
        }

        private static Aes CreateAes()
        {
            var msaId = MsaConfigManager.GetComputerConfig().MSA_ID?.ToString()
                        ?? throw new InvalidOperationException("The agent's configuration has no MSA_ID.");
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(msaId));
            }
            return aes;
        }
    }
}
