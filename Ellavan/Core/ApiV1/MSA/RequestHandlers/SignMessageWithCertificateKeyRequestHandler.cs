/*
 * Decodes the Base64 message as UTF-8 text and signs it with the certificate, PIN and signature
 * type from the request. The signed XML is returned as EncryptedMessage. Invalid Base64 or a null
 * DSQParams throws to the caller rather than producing an error response.
 */
using Ellavan.Core.ApiV1.MSA.RequestHandlers;
using System;
using System.Text;

namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class SignMessageWithCertificateKeyRequestHandler
    {
        public static ApiV1.SignMessageWithCertificateKeyResponse Execute(ApiV1.SignMessageWithCertificateKeyRequest request)
        {
            var response = new ApiV1.SignMessageWithCertificateKeyResponse();

            var messageToEncrypt = Encoding.UTF8.GetString(Convert.FromBase64String(request.MessageToEncryptBase64));

            response.EncryptedMessage = CertificateHelper.ApplySignature(
                request.DSQParams.CertificateThumbPrint,
                request.DSQParams.CertificatePin,
                request.SignatureType,
                messageToEncrypt);

            return response;
        }
    }
}
