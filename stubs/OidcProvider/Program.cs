// A stand-in for an OpenID Connect identity provider (a sign-in service, not rebuilt here), for the OAuthProvider tests.
// Usage: dotnet OidcProvider.dll PORT CERT_DIR
// Serves HTTPS on 127.0.0.1:PORT with a self-signed certificate made at start, written to CERT_DIR/oidc-stub.pem for the
// caller to trust (the library's discovery client takes HTTPS only). It answers with the discovery document, a JWKS holding
// an RSA key made at start, an authorize endpoint that answers with the form_post page carrying a signed id_token and an
// access token, and a userinfo endpoint for the access tokens it issued. All claims come from the authorize request.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;

var port = int.Parse(args[0]);
var issuer = $"https://127.0.0.1:{port}";

using var tlsKey = RSA.Create(2048);
var certRequest = new CertificateRequest("CN=127.0.0.1", tlsKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
certRequest.CertificateExtensions.Add(san.Build());
certRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
var cert = certRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
File.WriteAllText(Path.Combine(args[1], "oidc-stub.pem"), cert.ExportCertificatePem());

var signingKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(signingKey);
var userInfos = new ConcurrentDictionary<string, Dictionary<string, string>>();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));
var app = builder.Build();

app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = issuer,
    ["authorization_endpoint"] = issuer + "/authorize",
    // OAuthProvider.InitializeAsync wants one listed; it reads the tokens from the form_post and redeems no code.
    ["token_endpoint"] = issuer + "/token",
    ["userinfo_endpoint"] = issuer + "/userinfo",
    ["jwks_uri"] = issuer + "/jwks",
    ["response_types_supported"] = new[] { "id_token token" },
    ["response_modes_supported"] = new[] { "form_post" },
    ["subject_types_supported"] = new[] { "public" },
    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
    ["code_challenge_methods_supported"] = new[] { "S256" },
}));

app.MapGet("/jwks", () => Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = jwk.Kid, n = jwk.N, e = jwk.E } } }));

app.MapGet("/authorize", (HttpRequest request) =>
{
    string clientId = request.Query["client_id"], redirectUri = request.Query["redirect_uri"], user = request.Query["login_hint"];
    if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(user))
        return Results.BadRequest(new { error = "invalid_request" });

    var claims = new List<Claim> { new("sub", user) };
    if (!string.IsNullOrEmpty(request.Query["nonce"]))
        claims.Add(new Claim("nonce", request.Query["nonce"]));
    var now = DateTime.UtcNow;
    var idToken = new JwtSecurityTokenHandler().CreateEncodedJwt(issuer, clientId, new ClaimsIdentity(claims),
        now, now.AddMinutes(10), now, new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256));

    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    userInfos[accessToken] = new Dictionary<string, string> { ["sub"] = user, ["preferred_username"] = user };

    var fields = new Dictionary<string, string>
    {
        ["id_token"] = idToken,
        ["access_token"] = accessToken,
        ["token_type"] = "Bearer",
        ["state"] = request.Query["state"],
    };
    var inputs = string.Concat(fields.Where(f => f.Value != null).Select(f =>
        $"<input type=\"hidden\" name=\"{f.Key}\" value=\"{WebUtility.HtmlEncode(f.Value)}\"/>"));
    return Results.Content($"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(redirectUri)}\">{inputs}</form></body></html>", "text/html");
});

app.MapGet("/userinfo", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && userInfos.TryGetValue(header["Bearer ".Length..], out var claims)
        ? Results.Json(claims)
        : Results.Unauthorized();
});

app.Run();
