/*
 * Turns one JSON request into a response. The JSON is first read as BaseMsaRequest only to learn
 * the Operation, then read again as the concrete request type for that operation and passed to its
 * handler. Every path returns a response instead of throwing, and failures are reported in the
 * response's error list.
 */
using Ellavan.Core.ApiV1.MSA.Exceptions;
using Ellavan.Core.ApiV1.MSA.Extensions;
using Ellavan.Core.ApiV1.MSA.RequestHandlers;
using Ellavan.Core.ApiV1.Serialization;
using System;

namespace Ellavan.Core.ApiV1.MSA.Listeners
{
    public static class ListenerHandler
    {
        public static BaseMsaResponse Execute(string msaRequestJson)
        {
            BaseMsaRequest baseMsaRequest;

            try
            {
                // The base read yields a plain BaseMsaRequest, not the derived type, so each case
                // below deserializes the same JSON again to get its own fields.
                baseMsaRequest = NewtonsoftSerializer.DeserializeFromString<BaseMsaRequest>(msaRequestJson);
                switch (baseMsaRequest.Operation)
                {
                    //Signature
                    case MsaRegisteredOperation.MSA_DSQ_EncryptMessage:
                        return SignMessageWithCertificateKeyRequestHandler.Execute(
                            NewtonsoftSerializer.DeserializeFromString<ApiV1.SignMessageWithCertificateKeyRequest>(msaRequestJson));

                    case MsaRegisteredOperation.MSA_DSQ_EncryptToken:
                        return SignTokenWithCertificateKeyRequestHandler.Execute(
                            NewtonsoftSerializer.DeserializeFromString<ApiV1.SignTokenWithCertificateKeyRequest>(msaRequestJson));

                    case MsaRegisteredOperation.MSA_DSQ_FindRAMQCertificateThumbPrints:
                        return ListRamqCertificatesRequestHandler.Execute(
                            NewtonsoftSerializer.DeserializeFromString<ApiV1.ListRamqCertificatesRequest>(msaRequestJson));

                    case MsaRegisteredOperation.MSA_DSQ_GetCertificate:
                        return GetCertificatePublicKeyRequestHandler.Execute(
                            NewtonsoftSerializer.DeserializeFromString<ApiV1.GetCertificatePublicKeyRequest>(msaRequestJson));

                    case MsaRegisteredOperation.SendToMSA:
                        // No handler runs here; the reply just carries IsGood set to true.
                        return new PingMsaResponse() { IsGood = true };

                    default:
                        // The response echoes the unrecognized operation, unlike the catch blocks,
                        // which use Unknown.
                        return new BaseMsaResponse(baseMsaRequest.Operation)
                            .WithErrorMessage($"Unkown operation : {baseMsaRequest.Operation}");
                }
            }
            catch (MsaException me)
            {
                // Handler failures such as a missing certificate or a locked key keep their
                // message and code, but the response operation becomes Unknown.
                return new BaseMsaResponse(MsaRegisteredOperation.Unknown).WithError(me);
            }
            catch (Exception e)
            {
                // Every other exception, including one thrown inside a handler such as a
                // FormatException from invalid Base64, gets the Serialization Error prefix and an
                // empty code.
                return new BaseMsaResponse(MsaRegisteredOperation.Unknown)
                    .WithError($"Serialization Error: {e.Message}");
            }
        }
    }
}
