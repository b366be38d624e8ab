/*
 * Drives an OAuthProvider against an OpenID Connect provider found at a URL from an environment
 * variable, with the test acting as the browser. Each test configures and initializes the
 * provider, asks for an authorization URL, fetches it and scrapes the form_post page for its
 * target and hidden fields. Those fields are then replayed as a form POST on a DefaultHttpContext
 * request, which goes to VerifyResponseAsync. The tests cover the URL's query and PKCE challenge,
 * a good sign-in with its ID token and user-info claims, and refusal of a wrong state or nonce, a
 * foreign audience and a token signed by an unknown key.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.Features.Security.OAuth;
using Xunit;

namespace QuaraDor.Practices.Tests.OAuth;

// Runs against the identity-provider stand-in stubs/OidcProvider, which test.sh starts and names in OIDC_STUB_URL.
public class OAuthProviderTests
{
    private const string ClientId = "quarador-web";
    private const string RedirectUri = "https://127.0.0.1/signin-oidc";
    private const string User = "alice@example.org";

    /// <summary>
    /// This is read on every use, so a missing variable fails the test that needs it with this
    /// message.
    /// </summary>
    private static string Stub => Environment.GetEnvironmentVariable("OIDC_STUB_URL")
        ?? throw new InvalidOperationException("OIDC_STUB_URL is not set: run the tests through test.sh");

    private static async Task<IOAuthProvider> InitializedProviderAsync()
    {
        // The response type asks for both an ID token and an access token; the access token is
        // later spent on the user-info call.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["OAuthConfiguration:ClientId"] = ClientId,
            ["OAuthConfiguration:RedirectUri"] = RedirectUri,
            ["OAuthConfiguration:ResponseType"] = "id_token token",
            ["OAuthConfiguration:Scope"] = "openid profile",
            ["OAuthConfiguration:OpenIdConfigurationUrl"] = Stub + "/.well-known/openid-configuration",
        }).Build();
        IOAuthProvider provider = new OAuthProvider(configuration);
        // InitializeAsync must run before any URL is built. It returns the provider's
        // configuration, which the key test calls again to get the issuer and signing key id.
        await provider.InitializeAsync(User);
        return provider;
    }

    // Follows the authorize URL as a browser would and reads the form_post page it answers with.
    private static async Task<(string action, Dictionary<string, string> fields)> FollowAsync(string url)
    {
        using var client = new HttpClient();
        var page = await client.GetStringAsync(url);
        // The page's values are HTML-encoded, so the action and each hidden value are decoded. The
        // patterns expect the exact attribute order and quoting shown, and a page without a
        // matching form yields an empty action.
        var action = HttpUtility.HtmlDecode(Regex.Match(page, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value);
        var fields = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => HttpUtility.HtmlDecode(m.Groups[2].Value));
        return (action, fields);
    }

    // The request the browser's form post makes to the application's redirect URI.
    private static async Task<HttpRequest> FormPostAsync(Dictionary<string, string> fields)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "POST";
        context.Request.ContentType = "application/x-www-form-urlencoded";
        // FormUrlEncodedContent re-encodes the scraped fields into the body a browser would post.
        // The content type set above lets ASP.NET Core parse that body as a form.
        context.Request.Body = new MemoryStream(await new FormUrlEncodedContent(fields).ReadAsByteArrayAsync());
        return context.Request;
    }

    [Fact]
    public async Task SignInGivesTheUsersIdTokenAndClaims()
    {
        var provider = await InitializedProviderAsync();
        var state = Guid.NewGuid().ToString("N");

        var (url, codeVerifier, nonce) = provider.GetAuthorizationUrl(User, state);

        var query = HttpUtility.ParseQueryString(new Uri(url).Query);
        Assert.StartsWith(Stub + "/authorize?", url);
        Assert.Equal(ClientId, query["client_id"]);
        Assert.Equal("id_token token", query["response_type"]);
        Assert.Equal("openid profile", query["scope"]);
        Assert.Equal(RedirectUri, query["redirect_uri"]);
        Assert.Equal(state, query["state"]);
        Assert.Equal(nonce, query["nonce"]);
        Assert.Equal(User, query["login_hint"]);
        Assert.Equal("form_post", query["response_mode"]);
        Assert.Equal("S256", query["code_challenge_method"]);
        // With S256, the challenge must equal the base64url SHA-256 of the ASCII verifier, so the
        // expected value is recomputed from the returned verifier.
        Assert.Equal(Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier))), query["code_challenge"]);

        var (action, fields) = await FollowAsync(url);
        Assert.Equal(RedirectUri, action);
        var idToken = await provider.VerifyResponseAsync(await FormPostAsync(fields), state, nonce);

        Assert.Equal(User, idToken.Subject);
        // Audiences is compared as a whole sequence, so a token with any extra audience fails.
        Assert.Equal(new[] { ClientId }, idToken.Audiences);
        Assert.Equal(Stub, idToken.Issuer);

        // The access token came back in the same form post as the ID token, because the response
        // type includes token.
        var userInfo = await provider.GetUserInfoAsync(fields["access_token"]);
        Assert.False(userInfo.IsError, userInfo.Error);
        Assert.Equal(User, userInfo.Claims.Single(c => c.Type == "sub").Value);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ResponseWithAnotherStateOrNonceIsRefused(bool wrongState)
    {
        var provider = await InitializedProviderAsync();
        var (url, _, nonce) = provider.GetAuthorizationUrl(User, "state-1");
        var (_, fields) = await FollowAsync(url);

        var request = await FormPostAsync(fields);

        // When wrongState is true, the wrong state is sent with the right nonce; when false, the
        // right state is sent with a wrong nonce. Each case therefore fails on exactly one check.
        await Assert.ThrowsAsync<GOServerException>(() =>
            provider.VerifyResponseAsync(request, wrongState ? "state-2" : "state-1", wrongState ? nonce : "another-nonce"));
    }

    [Theory]
    [InlineData("audience", typeof(SecurityTokenInvalidAudienceException))]
    [InlineData("key", typeof(SecurityTokenInvalidSignatureException))]
    public async Task IdTokenForAnotherAudienceOrSignedByAnotherKeyIsRefused(string fault, Type expected)
    {
        var provider = await InitializedProviderAsync();
        var (url, _, nonce) = provider.GetAuthorizationUrl(User, "state-1");
        // Rewriting client_id makes the provider issue the token for another-app. In the key case
        // the id_token is replaced below with one for ClientId, so only its signature is at fault
        // there.
        var (_, fields) = await FollowAsync(url.Replace("client_id=" + ClientId, "client_id=another-app"));
        if (fault == "key")
        {
            // Everything as the provider would issue it, but signed by a key of our own under the provider's key id.
            var configuration = await provider.InitializeAsync(User);
            // Reusing the provider's key id makes the validator match this token to the provider's
            // published key, so the failure is a signature mismatch rather than an unknown key.
            var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = configuration.SigningKeys.First().KeyId };
            fields["id_token"] = new JwtSecurityTokenHandler().CreateEncodedJwt(configuration.Issuer, ClientId,
                new ClaimsIdentity(new[] { new Claim("sub", User), new Claim("nonce", nonce) }),
                DateTime.UtcNow, DateTime.UtcNow.AddMinutes(5), DateTime.UtcNow, new SigningCredentials(key, SecurityAlgorithms.RsaSha256));
        }

        var request = await FormPostAsync(fields);

        // ThrowsAnyAsync accepts subclasses of the validation exception, and the next line narrows
        // the check to the expected one.
        var error = await Assert.ThrowsAnyAsync<SecurityTokenValidationException>(() => provider.VerifyResponseAsync(request, "state-1", nonce));
        Assert.IsAssignableFrom(expected, error);
    }
}
