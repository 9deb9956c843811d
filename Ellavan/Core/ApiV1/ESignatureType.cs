/*
 * Four signature kinds numbered one to four; zero matches no member.
 */
namespace Ellavan.Core.ApiV1
{
    public enum ESignatureType
    {
        Signature_S = 1,
        Signature_I = 2,
        Signature_I_PKCS7 = 3,
        Signature_S_ControlAckHash = 4
    }
}
