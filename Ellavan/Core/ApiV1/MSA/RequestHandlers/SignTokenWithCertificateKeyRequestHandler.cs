/*
 * Decodes the Base64 token as UTF-8 and signs it through ApplySignature, using the thumbprint and
 * PIN taken directly from the request. The XML result is returned as Signature; a malformed token
 * throws FormatException.
 */
using Ellavan.Core.ApiV1.MSA.RequestHandlers;
using System;
using System.Text;

namespace Ellavan.Core.ApiV1.MSA.RequestHandlers
{
    public static class SignTokenWithCertificateKeyRequestHandler
    {
        public static ApiV1.SignTokenWithCertificateKeyResponse Execute(ApiV1.SignTokenWithCertificateKeyRequest request)
        {
            var response = new ApiV1.SignTokenWithCertificateKeyResponse();

            var tokenToEncrypt = Encoding.UTF8.GetString(Convert.FromBase64String(request.Token));

            response.Signature = CertificateHelper.ApplySignature(
                request.CertificateThumbPrint,
                request.CertificatePin,
                request.SignatureType,
                tokenToEncrypt);

            return response;
        }
    }
}
