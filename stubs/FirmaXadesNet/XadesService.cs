// Stand-in for the FirmaXadesNet library, which no registry here serves: only the members that
// src/Program.cs calls. It signs for real, as an enveloped XAdES-BES signature, through
// System.Security.Cryptography.Xml.
using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Signature.Parameters;

namespace FirmaXadesNet
{
    public class XadesService
    {
        const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

        /// <summary>
        /// Reads the XML from the stream, whitespace kept, and appends to its root element an
        /// enveloped XAdES-BES signature made with the signer's key.
        /// </summary>
        public SignatureDocument Sign(Stream input, SignatureParameters parameters)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(input);
            X509Certificate2 certificate = parameters.Signer.Certificate;
            string id = "Signature-" + Guid.NewGuid().ToString("N");

            // Object / QualifyingProperties / SignedProperties, with the Signature's default
            // namespace (ds) as it will have inside the Signature
            XmlElement signature = document.CreateElement("Signature", SignedXml.XmlDsigNamespaceUrl);
            XmlElement qualifying = Add(Add(signature, "Object"), "xades:QualifyingProperties");
            qualifying.SetAttribute("Target", "#" + id);
            XmlElement signedProperties = Add(qualifying, "xades:SignedProperties");
            signedProperties.SetAttribute("Id", id + "-SignedProperties");
            XmlElement signatureProperties = Add(signedProperties, "xades:SignedSignatureProperties");
            Add(signatureProperties, "xades:SigningTime").InnerText = parameters.SigningDate.ToString("yyyy-MM-ddTHH:mm:sszzz");
            XmlElement cert = Add(Add(signatureProperties, "xades:SigningCertificate"), "xades:Cert");
            XmlElement certDigest = Add(cert, "xades:CertDigest");
            Add(certDigest, "DigestMethod").SetAttribute("Algorithm", SignedXml.XmlDsigSHA1Url);
            Add(certDigest, "DigestValue").InnerText = Convert.ToBase64String(SHA1.HashData(certificate.RawData));
            XmlElement issuerSerial = Add(cert, "xades:IssuerSerial");
            Add(issuerSerial, "X509IssuerName").InnerText = certificate.Issuer;
            Add(issuerSerial, "X509SerialNumber").InnerText = new BigInteger(certificate.GetSerialNumber(), true).ToString();

            // The SignedProperties are digested inside a copy of the document that already holds
            // the Signature, so that they inherit the same namespaces as in the saved file
            XmlDocument context = (XmlDocument)document.CloneNode(true);
            context.DocumentElement.AppendChild(context.ImportNode(signature, true));

            SignedXml signedXml = new XadesSignedXml(document, context);
            signedXml.SigningKey = certificate.GetRSAPrivateKey();
            signedXml.Signature.Id = id;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = parameters.SignatureMethod.Uri;
            Reference whole = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA1Url };
            whole.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(whole);
            signedXml.AddReference(new Reference("#" + id + "-SignedProperties")
            {
                DigestMethod = SignedXml.XmlDsigSHA1Url,
                Type = "http://uri.etsi.org/01903#SignedProperties"
            });
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();

            // SignedInfo, SignatureValue and KeyInfo, then the Object
            XmlElement computed = (XmlElement)document.ImportNode(signedXml.GetXml(), true);
            computed.AppendChild(signature.FirstChild);
            document.DocumentElement.AppendChild(computed);
            return new SignatureDocument(document);
        }

        static XmlElement Add(XmlElement parent, string name)
        {
            XmlElement element = name.StartsWith("xades:")
                ? parent.OwnerDocument.CreateElement(name, XadesNamespace)
                : parent.OwnerDocument.CreateElement(name, SignedXml.XmlDsigNamespaceUrl);
            return (XmlElement)parent.AppendChild(element);
        }

        // Digests the document itself, without the Signature, and looks up the SignedProperties
        // in the copy that holds it
        class XadesSignedXml : SignedXml
        {
            readonly XmlDocument context;

            public XadesSignedXml(XmlDocument document, XmlDocument context) : base(document)
            {
                this.context = context;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return base.GetIdElement(document, idValue) ?? base.GetIdElement(context, idValue);
            }
        }
    }
}

namespace FirmaXadesNet.Signature
{
    public class SignatureDocument
    {
        readonly XmlDocument document;

        public SignatureDocument(XmlDocument document)
        {
            this.document = document;
        }

        /// <summary>Writes the signed document as it is, without reindenting.</summary>
        public void Save(string fileName)
        {
            document.Save(fileName);
        }
    }
}

namespace FirmaXadesNet.Signature.Parameters
{
    public enum SignaturePackaging { ENVELOPED }

    public class SignatureParameters
    {
        public DateTime SigningDate { get; set; }
        public SignatureMethod SignatureMethod { get; set; }
        public SignaturePackaging SignaturePackaging { get; set; }
        public Signer Signer { get; set; }
    }
}

namespace FirmaXadesNet.Crypto
{
    public record SignatureMethod(string Uri)
    {
        public static readonly SignatureMethod RSAwithSHA1 = new SignatureMethod("http://www.w3.org/2000/09/xmldsig#rsa-sha1");
    }

    public record Signer(X509Certificate2 Certificate);
}
