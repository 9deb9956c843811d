/*
 * Builds an XML signature over an SHA-1 hash of an HL7 v3 controlActEvent. The complete-request
 * path loads the SOAP text, extracts the controlActEvent without its subjectOf1 child, hashes it,
 * and passes the hex digest to SignControlActShaHash. That method wraps the digest in a Signature
 * element and signs it with the certificate through XmlHelper.
 */
using Ellavan.Core.ApiV1.MSA.Core;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Ellavan.Core.ApiV1.MSA
{
    public static class Signature_S
    {
        public static XmlElement SignControlActShaHash(X509Certificate2 cert, string controlActShaHash)
        {
            // The element's content is the hex digest string itself, not the request XML.
            XmlElement element = XmlHelper.CreateXmlElement("Signature", controlActShaHash);
            return XmlHelper.SignXml(element, cert, "signature_s");
        }

        public static XmlElement SignCompleteSoapRequest_Deprecated(X509Certificate2 cert, string completeSoapRequest)
        {
            // The steps run from the inside out: load, extract, hash, then sign.
            return SignControlActShaHash(cert, GetSHA1Hash(GetControlActEventXmlElementToSign(XmlHelper.LoadXml(completeSoapRequest))));
        }

        private static XmlElement GetControlActEventXmlElementToSign(XmlDocument completeSoapRequest)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(completeSoapRequest.NameTable);
            namespaceManager.AddNamespace("hl7", "urn:hl7-org:v3");
            // Takes the first controlActEvent anywhere in the document; if none exists, the next
            // call throws a NullReferenceException.
            XmlElement controlActEvent = (completeSoapRequest.SelectSingleNode("//hl7:controlActEvent", namespaceManager) as XmlElement);
            XmlNode subjectOf1Node = controlActEvent.SelectSingleNode("hl7:subjectOf1", namespaceManager);
            // subjectOf1 is removed so it is not part of the hash; the removal changes only the
            // freshly loaded document.
            if (subjectOf1Node != null)
            {
                controlActEvent.RemoveChild(subjectOf1Node);
            }
            return controlActEvent;
        }

        private static string GetSHA1Hash(XmlNode controlActEvent)
        {
            XmlDocument controlActEventDocument = new XmlDocument();
            // A deep import puts the element in a document of its own, so the hash covers only
            // this subtree.
            controlActEventDocument.AppendChild(controlActEventDocument.ImportNode(controlActEvent, true));
            using (Stream stream = XmlHelper.XmlToStream(controlActEventDocument))
            {
                // Exclusive canonicalization keeps the digest stable across serialization
                // differences such as namespace declarations inherited from the SOAP envelope.
                XmlDsigExcC14NTransform exc = new XmlDsigExcC14NTransform();
                exc.LoadInput(stream);
                // The 20-byte SHA-1 digest becomes 40 lowercase hex characters: bytes AB 01 give
                // "AB-01" from BitConverter, then "ab01".
                return BitConverter.ToString(exc.GetDigestedOutput(new SHA1CryptoServiceProvider())).Replace("-", "").ToLower();
            }
        }
    }
}
