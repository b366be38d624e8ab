/*
 * Hosts the SAML connect middleware in a short-lived web application and checks the AuthnRequest
 * it redirects to the identity provider. Metadata is built from small string helpers around a
 * self-signed identity-provider certificate. It is written to a temporary directory together with
 * a PKCS#12 file holding the service-provider certificate, and both are named in in-memory
 * SAMLConfiguration settings. SignIn requests /saml/login once without following redirects, while
 * an outer middleware records any exception and answers 500. The tests decode the SAMLRequest,
 * check its attributes and issuer, verify the redirect-binding and XML signatures against the
 * service-provider key, and match unusable metadata to an AuthenticationException message
 * fragment.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Web;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20;
using QuaraDor.Security.SAML20.Tools;
using Xunit;

namespace QuaraDor.Practices.Tests.Saml;

public class SamlConnectMiddlewareTests
{
    /// <summary>
    /// The query already on this location checks that the request parameters are appended with
    /// &amp; rather than a second ?.
    /// </summary>
    const string Redirect = "https://idp.test/sso/redirect?tenant=t1";
    const string Post = "https://idp.test/sso/post";
    const string Acs = "https://sp.test/saml/acs";
    const string SpEntity = "https://sp.test/";

    /// <summary>
    /// Both certificates are created once when the class is first used, each with a fresh key; only
    /// the identity-provider one is written into metadata.
    /// </summary>
    static readonly X509Certificate2 IdpCert = SelfSigned("CN=idp.test");
    static readonly X509Certificate2 SpCert = SelfSigned("CN=sp.test");

    static X509Certificate2 SelfSigned(string subject)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity runs from a day back to thirty days ahead, so the certificate is valid while
        // the tests run.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    /// <summary>
    /// Every key descriptor carries the identity-provider certificate. The use attribute marks it
    /// for signing or encryption, which the unusable-metadata cases vary.
    /// </summary>
    static string Key(string use) =>
        $"<md:KeyDescriptor use=\"{use}\"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>{Convert.ToBase64String(IdpCert.RawData)}</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor>";

    static string Sso(string binding, string location) =>
        $"<md:SingleSignOnService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:{binding}\" Location=\"{HttpUtility.HtmlAttributeEncode(location)}\"/>";

    /// <summary>
    /// The signed flag sets WantAuthnRequestsSigned, which the two redirect tests use to turn
    /// request signing on or off.
    /// </summary>
    static string Idp(string inner, bool signed = false) =>
        $"<md:IDPSSODescriptor WantAuthnRequestsSigned=\"{(signed ? "true" : "false")}\" protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\">{inner}</md:IDPSSODescriptor>";

    static string Metadata(string descriptor) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><md:EntityDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\" " +
        $"xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" entityID=\"https://idp.test/\">{descriptor}</md:EntityDescriptor>";

    // A metadata as identity providers publish it, with elements the library does not read.
    static string FullIdp(bool signed) => Idp(Key("encryption") + Key("signing") +
        "<md:SingleLogoutService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect\" Location=\"https://idp.test/slo\"/>" +
        "<md:NameIDFormat>urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress</md:NameIDFormat>" +
        Sso("HTTP-Redirect", Redirect) + Sso("HTTP-POST", Post), signed);

    /// <summary>Hosts an application that maps the middleware on /saml, asks it once and returns the answer or what it threw.</summary>
    static async Task<(HttpResponseMessage Response, Exception Error)> SignIn(string metadata, string binding)
    {
        // Each call gets its own temporary directory, so calls never share metadata or certificate
        // files. The finally block removes it even when the host fails.
        var dir = Directory.CreateTempSubdirectory("saml");
        try
        {
            File.WriteAllText(Path.Combine(dir.FullName, "idp.xml"), metadata);
            File.WriteAllBytes(Path.Combine(dir.FullName, "sp.pfx"), SpCert.Export(X509ContentType.Pkcs12, "pfx-pass"));

            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the operating system choose a free port, and app.Urls reports the bound
            // address once StartAsync has run.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["SAMLConfiguration:EntityId"] = SpEntity,
                ["SAMLConfiguration:AssertionConsumerServiceUrl"] = Acs,
                ["SAMLConfiguration:IdpMetadataFile"] = Path.Combine(dir.FullName, "idp.xml"),
                ["SAMLConfiguration:Binding"] = binding,
                ["SAMLConfiguration:SigningCertificateFile"] = Path.Combine(dir.FullName, "sp.pfx"),
                ["SAMLConfiguration:SigningCertificatePassword"] = "pfx-pass",
            });
            builder.Services.AddSingleton<SAMLCore>();
            await using var app = builder.Build();
            Exception error = null;
            // This is registered before the mapped branch so it wraps the middleware. A thrown
            // exception is kept for the test, and the status is set to 500 so the client still
            // gets an answer.
            app.Use(async (context, next) =>
            {
                try { await next(); }
                catch (Exception e) { error = e; context.Response.StatusCode = 500; }
            });
            app.Map("/saml", b => b.UseSAMLConnectMiddleware());
            await app.StartAsync();

            // Redirects are not followed, so the 302 and its Location header reach the test
            // instead of a request to the identity-provider host.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var response = await client.GetAsync(app.Urls.First() + "/saml/login");
            // GetAsync has already buffered the whole response, so stopping the host here loses
            // nothing the test reads.
            await app.StopAsync();
            return (response, error);
        }
        finally
        {
            dir.Delete(true);
        }
    }

    static XmlDocument Load(byte[] xml)
    {
        // PreserveWhitespace keeps the XML exactly as received, which signature checking over the
        // loaded document relies on.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(new MemoryStream(xml));
        return doc;
    }

    static XmlDocument Inflate(string samlRequest)
    {
        using var inflated = new MemoryStream();
        // The redirect binding carries raw DEFLATE data under base64, which DeflateStream reads
        // directly. The POST test decodes plain base64 instead.
        using (var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(samlRequest)), CompressionMode.Decompress))
            deflate.CopyTo(inflated);
        return Load(inflated.ToArray());
    }

    static void AssertAuthnRequest(XmlDocument doc, string destination)
    {
        var root = doc.DocumentElement;
        Assert.Equal("AuthnRequest", root.LocalName);
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:protocol", root.NamespaceURI);
        Assert.Equal(destination, root.GetAttribute("Destination"));
        Assert.Equal(Acs, root.GetAttribute("AssertionConsumerServiceURL"));
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", root.GetAttribute("ProtocolBinding"));
        Assert.Equal("2.0", root.GetAttribute("Version"));
        // Only the ID's prefix is fixed; the rest differs from request to request.
        Assert.StartsWith("GO", root.GetAttribute("ID"));
        var issuer = root.GetElementsByTagName("Issuer", "urn:oasis:names:tc:SAML:2.0:assertion");
        Assert.Equal(SpEntity, Assert.Single(issuer.Cast<XmlElement>()).InnerText);
    }

    static (Uri Location, System.Collections.Specialized.NameValueCollection Query) Redirected(HttpResponseMessage response)
    {
        // HttpStatusCode.Redirect is 302, so any other redirect code fails here.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var location = response.Headers.Location;
        return (location, HttpUtility.ParseQueryString(location.Query));
    }

    [Fact]
    public async Task UnsignedRedirectSendsDeflatedAuthnRequestToTheRedirectLocation()
    {
        var (response, error) = await SignIn(Metadata(FullIdp(signed: false)), "HTTP_REDIRECT");

        Assert.Null(error);
        var (location, query) = Redirected(response);
        Assert.StartsWith(Redirect + "&SAMLRequest=", location.OriginalString);
        // A missing SigAlg parameter shows the request went unsigned, as WantAuthnRequestsSigned
        // is false here.
        Assert.Null(query["SigAlg"]);
        var doc = Inflate(query["SAMLRequest"]);
        AssertAuthnRequest(doc, Redirect);
        Assert.Empty(doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl));
    }

    [Fact]
    public async Task SignedRedirectCarriesSigAlgAndASignatureTheSpCertificateVerifies()
    {
        var (response, error) = await SignIn(Metadata(FullIdp(signed: true)), "HTTP_REDIRECT");

        Assert.Null(error);
        var (location, query) = Redirected(response);
        Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", query["SigAlg"]);
        // The binding's signature of the query string as sent, from SAMLRequest up to Signature.
        var url = location.OriginalString;
        // The slice starts at SAMLRequest= and stops before &Signature=. So for
        // "?tenant=t1&SAMLRequest=X&SigAlg=Y&Signature=Z" it yields "SAMLRequest=X&SigAlg=Y",
        // leaving out tenant=t1 and keeping the bytes exactly as sent, still URL-encoded.
        var signedQuery = url[url.IndexOf("SAMLRequest=")..url.IndexOf("&Signature=")];
        Assert.True(SpCert.GetRSAPublicKey().VerifyData(System.Text.Encoding.UTF8.GetBytes(signedQuery), Convert.FromBase64String(query["Signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var doc = Inflate(query["SAMLRequest"]);
        AssertAuthnRequest(doc, Redirect);

        var signature = (XmlElement)Assert.Single(doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>());
        var signedXml = new SignedXml(doc);
        signedXml.LoadXml(signature);
        // The single reference must point at the root's ID, so the signature covers the whole
        // AuthnRequest.
        Assert.Equal("#" + doc.DocumentElement.GetAttribute("ID"), ((Reference)Assert.Single(signedXml.SignedInfo.References)).Uri);
        Assert.True(signedXml.CheckSignature(SpCert.GetRSAPublicKey()));
        // Checking against the identity-provider key must fail, which ties the signature to the
        // service-provider key alone.
        Assert.False(signedXml.CheckSignature(IdpCert.GetRSAPublicKey()));

        // A request altered after signing no longer verifies.
        doc.DocumentElement.SetAttribute("AssertionConsumerServiceURL", "https://evil.test/acs");
        Assert.False(signedXml.CheckSignature(SpCert.GetRSAPublicKey()));
    }

    [Fact]
    public async Task PostBindingSendsBase64AuthnRequestToThePostLocation()
    {
        var (response, error) = await SignIn(Metadata(FullIdp(signed: false)), "HTTP_POST");

        Assert.Null(error);
        var (location, query) = Redirected(response);
        // With the POST binding the middleware still answers with a redirect, this time to the
        // POST location. The SAMLRequest in its query is plain base64 of the XML, with no deflate.
        Assert.StartsWith(Post + "?SAMLRequest=", location.OriginalString);
        AssertAuthnRequest(Load(Convert.FromBase64String(query["SAMLRequest"])), Post);
    }

    /// <summary>
    /// Each case pairs metadata with text its exception message must contain. The cases are: no
    /// IDPSSODescriptor, no SSO location, a redirect location with only an encryption key, and a
    /// POST location with no key at all.
    /// </summary>
    public static TheoryData<string, string> UnusableMetadata => new()
    {
        { Metadata("<md:SPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\"/>"), "'IDPSSODescriptor'" },
        { Metadata(Idp(Key("signing"))), "IDP location" },
        { Metadata(Idp(Key("encryption") + Sso("HTTP-Redirect", Redirect))), "signing key" },
        { Metadata(Idp(Sso("HTTP-POST", Post))), "signing key" },
    };

    [Theory]
    [MemberData(nameof(UnusableMetadata))]
    public async Task UnusableMetadataRaisesAuthenticationException(string metadata, string reason)
    {
        var (response, error) = await SignIn(metadata, "HTTP_REDIRECT");

        // The 500 comes from the recording middleware in SignIn, and IsType requires exactly
        // AuthenticationException, not a subclass.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains(reason, Assert.IsType<AuthenticationException>(error).Message);
    }
}
