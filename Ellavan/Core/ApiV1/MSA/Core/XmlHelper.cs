/*
 * Helpers that parse a string into an XML document, write a node to a rewound UTF-8 stream, build
 * a one-element document, and wrap an element in an enveloping XML-DSig signature. The methods
 * share no state and can be called in any order. SignXml puts the element inside a signature
 * Object whose Id is the reference key, so the "#key" reference points at that object when the
 * signature is computed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Ellavan.Core.ApiV1.MSA.Core
{
    public static class XmlHelper
    {
        public static XmlDocument LoadXml(string messageToEncrypt)
        {
            var mydoc = new XmlDocument();
            // Throws XmlException when the text is not well-formed; an empty string fails the same
            // way.
            mydoc.LoadXml(messageToEncrypt);
            return mydoc;
        }

        public static Stream XmlToStream(XmlNode pNode)
        {
            var stream = new MemoryStream();
            var settings = new XmlWriterSettings
            {
                Indent = false,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true,
                CloseOutput = false
            };
            // CloseOutput is false, so disposing the writer flushes it but leaves the MemoryStream
            // open; the caller owns the stream and must dispose it.
            using (var xmlWriter = XmlWriter.Create(stream, settings))
            {
                pNode.WriteTo(xmlWriter);
                xmlWriter.Flush();
            }
            // Rewind so the caller reads from the first byte instead of the end where writing
            // stopped.
            stream.Position = 0;
            
            return stream;
        }

        public static XmlElement CreateXmlElement(string name, string innerText)
        {
            var doc = new XmlDocument();
            var signed = doc.CreateElement(name);
            // Assigned as text, so a "<" in innerText is escaped rather than parsed as markup.
            signed.InnerText = innerText;
            doc.AppendChild(signed);
            
            // The element belongs to this new document; another document needs ImportNode before
            // it can append it.
            return doc.DocumentElement;
        }

        public static XmlElement SignXml(XmlElement xmlElementToSign, X509Certificate2 cert, string referenceUriKey)
        {
            var sig_reference = new Reference
            {
                Uri = "#" + referenceUriKey, DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1"
            };
            
            sig_reference.AddTransform(new XmlDsigExcC14NTransform());
            
            var key_info_x509 = new KeyInfoX509Data(cert, X509IncludeOption.EndCertOnly);
            key_info_x509.AddSubjectName(cert.SubjectName.Name);
            
            var key_info = new KeyInfo();
            key_info.AddClause(key_info_x509);
            
            var signed = new SignedXml
            {
                SigningKey = cert.PrivateKey,
                Signature =
                {
                    SignedInfo =
                    {
                        CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#",
                        SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1"
                    }
                },
                KeyInfo = key_info
            };
            
            // The Object's Id must equal the key used in the "#" reference URI, or the reference
            // finds nothing to digest.
            signed.AddObject(new DataObject(referenceUriKey, "", "", xmlElementToSign));
            signed.AddReference(sig_reference);
            // Must come after AddObject and AddReference, because the digest and the RSA signature
            // are computed here; a certificate without an accessible private key fails at this
            // call.
            signed.ComputeSignature();
            return signed.GetXml();
        }
    }
}
