/*
 * Wraps a timestamp token in a Signature XML element and signs it with the given certificate
 * through XmlHelper, under the fixed label signature_i.
 */
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Ellavan.Core.ApiV1.MSA.Core;

namespace Ellavan.Core.ApiV1.MSA.Helpers
{
    public static class Signature_I
    {
        public static XmlElement Sign(X509Certificate2 cert, string timestampToken)
        {
            return XmlHelper.SignXml(XmlHelper.CreateXmlElement("Signature", timestampToken), cert, "signature_i");
        }
    }
}
