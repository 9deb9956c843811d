/*
 * Fluent helpers that add an MsaErrorMessage to a response's Errors list and return the same
 * instance, typed as its own subclass. This lets construction and error reporting chain in one
 * expression.
 */
using Ellavan.Core.ApiV1.MSA.Exceptions;

namespace Ellavan.Core.ApiV1.MSA.Extensions
{
    public static class BaseMessageExtension
    {
        public static T WithErrorMessage<T>(this T responseMessage, string errorMessage)
            where T : BaseMsaMessage
        {
            responseMessage.Errors.Add(new MsaErrorMessage(errorMessage, null, null));

            return responseMessage;
        }

        public static T WithError<T>(this T response, string errorMessage, string code = "")
            where T : BaseMsaMessage
        {
            // Null or empty messages are skipped; the code defaults to empty, while
            // WithErrorMessage passes null.
            if (!string.IsNullOrEmpty(errorMessage))
                response.Errors.Add(new MsaErrorMessage(errorMessage, null, code));

            return response;
        }

        public static T WithError<T>(this T response, MsaException msaException)
            where T : BaseMsaMessage
        {
            response.Errors.Add(new MsaErrorMessage(msaException.Message, null, msaException.Code));

            return response;
        }
    }
}
