/*
 * Loads PEM certificates, turns objects into XML with XmlSerializer, and signs, checks and wraps
 * that XML for SAML 2.0 messages. The signed serializers read the object's ID property to build a
 * "#ID" reference, hand the serialized stream to SignXmlDocument, then Base64-encode the signed
 * document, optionally after raw Deflate, and return the signature method URI alongside it.
 * Verification runs the other way: VerifyXmlDocument loads the first Signature element,
 * ValidateSignatureReference limits which element it may cover, and CheckSignature tests it
 * against the caller's RSA key.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using AuthLib.Security.Saml20;
using System.Text.RegularExpressions;

namespace QuaraDor.Security.SAML20.Tools
{
    class Utils
    {
        internal static Regex stringReplace = new Regex("[^a-zA-Z0-9 .-]");
        /// <summary>
        /// Returns the Base64-decoded text between the BEGIN and END lines of the first block for
        /// the given section, or null if the header is missing or no footer follows it. A missing
        /// footer makes IndexOf return -1, so length goes negative. FromBase64String skips the line
        /// breaks inside the block.
        /// </summary>
        public static byte[] GetBytesFromPEM(string pemString, string section)
        {
            var header = String.Format("-----BEGIN {0}-----", section);
            var footer = String.Format("-----END {0}-----", section);

            var start = pemString.IndexOf(header, StringComparison.Ordinal);
            if (start < 0)
                return null;
            start += header.Length;
            var length = pemString.IndexOf(footer, start, StringComparison.Ordinal) - start;

            if (start < 0 || length < 0)
                return null;

            return Convert.FromBase64String(pemString.Substring(start, length));
        }

        /// <summary>
        /// The result holds only the public certificate decoded from the first CERTIFICATE block of
        /// the file.
        /// </summary>
        public static X509Certificate2 LoadCertificate(string path)
        {
            var pemFileContent = File.ReadAllText(path);
            var certRawData = GetBytesFromPEM(pemFileContent, "CERTIFICATE");
            return new X509Certificate2(certRawData);
        }

        /// <summary>
        /// Returns (Base64 of raw-Deflated signed XML, signature method URI).
        /// </summary>
        public static Tuple<string, string> SerializeSignedDeflate64<T>(T obj, X509Certificate2 signingKey)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);

                // Serialize leaves the stream at its end, and SignXmlDocument loads from the
                // current position, so it must be rewound first.
                ms.Seek(0, SeekOrigin.Begin);

                var id = "#";
                //try get id field
                var propertyInfo = typeof(T).GetProperty("ID");
                // With no ID property, or a null value, the reference URI stays just "#".
                if (propertyInfo != null)
                    id += propertyInfo.GetValue(obj, null)?.ToString();

                var signedInfo = SignXmlDocument(ms, id, signingKey);

                using (var outStream = new MemoryStream())
                {
                    // The DeflateStream must be disposed before outStream.ToArray so the final
                    // compressed block is written. Reading the bytes inside this using block would
                    // give truncated data.
                    using (var compress = new DeflateStream(outStream, CompressionMode.Compress))
                    {
                        signedInfo.Item1.Save(compress);
                    }

                    //get the bytes from the memory stream
                    return new Tuple<string, string>(Convert.ToBase64String(outStream.ToArray()), signedInfo.Item2);
                }
            }
        }

        /// <summary>
        /// Same as SerializeSignedDeflate64, but the signed XML is Base64-encoded without
        /// compression.
        /// </summary>
        public static Tuple<string, string> SerializeSigned64<T>(T obj, X509Certificate2 signingKey)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);

                ms.Seek(0, SeekOrigin.Begin);

                var id = "#";
                //try get id field
                var propertyInfo = typeof(T).GetProperty("ID");
                if (propertyInfo != null)
                    id += propertyInfo.GetValue(obj, null)?.ToString();

                var signedInfo = SignXmlDocument(ms, id, signingKey);

                using (var outStream = new MemoryStream())
                {
                    signedInfo.Item1.Save(outStream);

                    //get the bytes from the memory stream
                    return new Tuple<string, string>(Convert.ToBase64String(outStream.ToArray()), signedInfo.Item2);
                }
            }
        }

        /// <summary>
        /// Serializes unsigned XML, compresses it with raw Deflate (no zlib header) and
        /// Base64-encodes the result.
        /// </summary>
        public static string SerializeDeflate64<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);

                ms.Position = 0;

                using (var outStream = new MemoryStream())
                {
                    using (var compress = new DeflateStream(outStream, CompressionMode.Compress))
                        ms.CopyTo(compress);

                    //get the bytes from the memory stream
                    return Convert.ToBase64String(outStream.ToArray());
                }
            }
        }

        public static string Serialize64<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);

                ms.Position = 0;

                //get the bytes from the memory stream
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string SerializeXml<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T LoadXml<T>(byte[] data)
        {
            using (var input = new MemoryStream(data))
            {
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(input);
            }
        }

        /// <summary>
        /// Reads the file as text, then re-encodes it as UTF-8 bytes for the serializer.
        /// </summary>
        public static T LoadXml<T>(string path)
        {
            var dataAsstring = File.ReadAllText(path);
            var data = Encoding.UTF8.GetBytes(dataAsstring);

            using (var input = new MemoryStream(data))
            {
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(input);
            }
        }

        /// <summary>
        /// Signs the whole loaded document with an enveloped RSA-SHA256 signature, using exclusive
        /// C14N and a SHA-256 digest. The signature is appended as the last child of the root
        /// element, and the XML declaration is dropped. Returns the signed document and the
        /// signature method URI.
        /// </summary>
        public static Tuple<XmlDocument, string> SignXmlDocument(Stream stream, string uri, X509Certificate2 key)
        {
            // Create a new XML document.
            var doc = new XmlDocument();

            // Format the document to preserve white spaces.
            doc.PreserveWhitespace = true;

            // Load the passed XML stream.
            doc.Load(stream);

            // PreserveWhitespace must stay on, because any whitespace change after the digest is
            // taken would make the signature fail to verify.
            var signedXml = new SignedXml(doc);

            // The certificate must carry an RSA private key for ComputeSignature to work.
            var rsaKey = key.GetRSAPrivateKey();

            // Add the key to the SignedXml document.
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signedXml.SigningKey = rsaKey;
            signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";

            // Create a reference to be able to sign it.
            var reference = new Reference();
            // uri is expected as "#" plus the ID of the element being signed, as built by the
            // serializers above.
            reference.Uri = uri;

            //// Add an enveloped transformation to the reference.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            // The enveloped transform leaves the Signature element out of its own digest. "sign
            // saml" is passed as the inclusive namespace prefix list for exclusive
            // canonicalization.
            reference.AddTransform(new XmlDsigExcC14NTransform("sign saml"));
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Create a new KeyInfo object.
            var keyInfo = new KeyInfo();

            // Load the certificate into a KeyInfoX509Data object
            // and add it to the KeyInfo object.
            var x509Data = new KeyInfoX509Data(key);
            // Embeds the signer's certificate in KeyInfo so a receiver can see which key signed.
            keyInfo.AddClause(x509Data);

            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            var xmlDigitalSignature = signedXml.GetXml();

            // The signature is added after ComputeSignature, so inserting it here does not change
            // the digest, since the enveloped transform strips it.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            // The declaration sits outside the canonicalized content, so removing it keeps the
            // signature valid.
            if (doc.FirstChild is XmlDeclaration)
            {
                doc.RemoveChild(doc.FirstChild);
            }

            return new Tuple<XmlDocument, string>(doc, signedXml.SignedInfo.SignatureMethod);
        }

        /// <summary>
        /// Builds a signing KeyDescriptor holding the certificate's DER bytes. ItemsElementName
        /// arrays run parallel to Items and choose the XML element name for each item, and
        /// useSpecified = true makes the serializer write the use attribute.
        /// </summary>
        public static KeyDescriptorType BuildKeyDescriptor(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            //Key descriptor signing
            var x509Data = new X509DataType()
            {
                Items = new object[] { certificate.Export(X509ContentType.Cert) },
                ItemsElementName = new[] { AuthLib.Security.Saml20.ItemsChoiceType.X509Certificate },
            };

            var keyDescriptor = new KeyDescriptorType()
            {
                KeyInfo = new AuthLib.Security.Saml20.KeyInfoType(),
                use = KeyTypes.signing,
                useSpecified = true,
            };
            keyDescriptor.KeyInfo.ItemsElementName = new[] { ItemsChoiceType2.X509Data };
            keyDescriptor.KeyInfo.Items = new object[] { x509Data };

            return keyDescriptor;
        }

        /// <summary>
        /// Accepts exactly one reference, whose URI without the leading "#" must name either the
        /// root element or the first Assertion directly under a Response root. For example, a
        /// signed Response resolves to the root and passes, and a signed Assertion inside a
        /// Response matches the XPath and passes.
        /// </summary>
        private static bool ValidateSignatureReference(XmlDocument xmlDoc, SignedXml signedXml)
        {
            // Only one reference is expected
            if (signedXml.SignedInfo.References.Count != 1)
                return false;

            var reference = (Reference)signedXml.SignedInfo.References[0];
            string xmlElementId = reference.Uri.Substring(1);
            XmlElement referencedElement = signedXml.GetIdElement(xmlDoc, xmlElementId);

            if (referencedElement == xmlDoc.DocumentElement)
                return true;

            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            nsmgr.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            nsmgr.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");

            var subject = xmlDoc.SelectSingleNode("/samlp:Response/saml:Assertion", nsmgr) as XmlElement;

            // The reference subject should be a response or an assertion
            if (subject != referencedElement)
                return false;

            return true;
        }

        /// <summary>
        /// Returns normally only when the signature is valid, and throws AuthenticationException
        /// otherwise. The check uses the supplied key, not the certificate in the document's
        /// KeyInfo.
        /// </summary>
        public static void VerifyXmlDocument(XmlDocument xmlDocument, System.Security.Cryptography.RSA key)
        {
            // Create a new SignedXml object.
            var signedXml = new SignedXml(xmlDocument);

            // GetElementsByTagName matches the qualified name, so "ds:Signature" finds only
            // prefixed elements. The second lookup finds unprefixed ones. Only the first match in
            // document order is checked.
            var nodeList = xmlDocument.GetElementsByTagName("ds:Signature");
            //if no ns match, backup try by name
            if (nodeList.Count == 0)
            {
                nodeList = xmlDocument.GetElementsByTagName("Signature");
            }

            if (nodeList.Count == 0) {
                throw new AuthenticationException("No signature node");
            }

            // Load the Signature node
            signedXml.LoadXml((XmlElement)nodeList[0]);

            if (!ValidateSignatureReference(xmlDocument, signedXml))
                throw new AuthenticationException("Invalid document signature");

            // Check the signature and return the result.
            if (!signedXml.CheckSignature(key))
                throw new AuthenticationException("Invalid response signature");
        }
    }
}
