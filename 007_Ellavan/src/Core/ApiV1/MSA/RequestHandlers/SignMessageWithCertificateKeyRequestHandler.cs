using Ellavan.Core.ApiV1.MSA.RequestHandlers;
using System;
using System.Text;

namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class SignMessageWithCertificateKeyRequestHandler
    {
        public static SignMessageWithCertificateKeyResponse Execute(SignMessageWithCertificateKeyRequest request)
        {
            var response = new SignMessageWithCertificateKeyResponse();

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
