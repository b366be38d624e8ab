/*
 * Drives an OpenID Connect authorization-code login with PKCE and form_post responses.
 * InitializeAsync must run first: it reads the OAuthConfiguration settings and the provider's
 * discovery document into shared fields that every other method reads. GetAuthorizationUrl then
 * builds the redirect and returns a verifier and nonce for the caller to keep. When the provider
 * posts back, VerifyResponseAsync validates the id_token and checks state and nonce against those
 * kept values.
 */
using IdentityModel.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.Security.Claims;
using System.Web;
using QuaraDor.Practices.ExceptionHandling;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.OAuth
{
    /// <summary>
    /// Client settings sent in the authorization request; Scope and ResponseType default to an
    /// OpenID login by code.
    /// </summary>
    public class OidcAppOptions
    {
        public string ClientId { get; set; }

        public string RedirectUri { get; set; }

        public string Scope { get; set; } = "openid profile email";
        public string ResponseType { get; set; } = "code";
    }

    public class OAuthProvider : IOAuthProvider
    {
        /// <summary>
        /// Filled by InitializeAsync and null until then, so calling the other members first throws
        /// NullReferenceException.
        /// </summary>
        protected OidcAppOptions _appConfiguration;
        protected OpenIdConnectConfiguration _authorityConfiguration;

        protected IConfiguration _configuration;
        /// <summary>
        /// Set only after discovery succeeds, so a failed InitializeAsync is retried on the next
        /// call; once true, settings are never reloaded.
        /// </summary>
        protected bool _initialized = false;

        public OAuthProvider(IConfiguration configuration)
        {
            this._configuration = configuration;
        }

        public virtual async Task<OpenIdConnectConfiguration> InitializeAsync(string username)
        {
            if (_initialized)
            {
                return this._authorityConfiguration;
            }
            // The defaults apply only when a key is absent; an empty value is kept as is.
            var OAuthSection = _configuration.GetSection("OAuthConfiguration");
            _appConfiguration = new OidcAppOptions
            {
                ClientId = OAuthSection["ClientId"],
                RedirectUri = OAuthSection["RedirectUri"],
                ResponseType = OAuthSection["ResponseType"] ?? "code",
                Scope = OAuthSection["Scope"] ?? "openid profile email"
            };

            var discoveryUri = OAuthSection["OpenIdConfigurationUrl"];

            // Get OpenID Connect configuration manually
            var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                discoveryUri, new OpenIdConnectConfigurationRetriever());
            _authorityConfiguration = await configurationManager.GetConfigurationAsync();
            // Fallback when the retriever left either endpoint empty. The document is fetched
            // again and parsed with Newtonsoft, and only the missing endpoints are filled from it.
            if (_authorityConfiguration.AuthorizationEndpoint == null || _authorityConfiguration.TokenEndpoint == null)
            {
                using var client = new HttpClient();
                var response = await client.GetStringAsync(discoveryUri);
                var config = JsonConvert.DeserializeObject<OpenIdConnectConfiguration>(response);
                _authorityConfiguration.AuthorizationEndpoint ??= config.AuthorizationEndpoint;
                _authorityConfiguration.TokenEndpoint ??= config.TokenEndpoint;
            }
            _initialized = true;
            return this._authorityConfiguration;
        }

        /// <summary>
        /// state is passed through unchanged. form_post makes the provider send its answer as a
        /// form body, which VerifyResponseAsync parses.
        /// </summary>
        public virtual (string url, string codeVerifier, string nonce) GetAuthorizationUrl(string username, string state)
        {
            // 32 hex digits. The provider copies the nonce into the id_token, and
            // VerifyResponseAsync compares it to bind the token to this request.
            var nonce = Guid.NewGuid().ToString("N");

            // Generate PKCE pair
            var codeVerifier = PkceUtil.GenerateCodeVerifier();
            var codeChallenge = PkceUtil.GenerateCodeChallenge(codeVerifier);

            // Create authorization request URL
            string authorizationUrl = new RequestUrl(_authorityConfiguration.AuthorizationEndpoint)
                .CreateAuthorizeUrl(
                clientId: _appConfiguration.ClientId,
                responseType: _appConfiguration.ResponseType,
                scope: _appConfiguration.Scope,
                redirectUri: _appConfiguration.RedirectUri,
                state: state,
                nonce: nonce,
                loginHint: username,
                responseMode: "form_post",
                codeChallenge: codeChallenge,
                codeChallengeMethod: "S256");

            return (authorizationUrl, codeVerifier, nonce);
        }

        public JwtSecurityToken ValidateIdToken(string idToken)
        {
            var handler = new JwtSecurityTokenHandler();

            // Checks the issuer, an audience equal to ClientId, and the signature against the
            // discovery keys; lifetime is checked by the handler's defaults. ValidateToken throws
            // on any failure.
            var validationParameters = new TokenValidationParameters
            {
                ValidIssuer = _authorityConfiguration.Issuer,
                ValidAudience = _appConfiguration.ClientId,
                IssuerSigningKeys = _authorityConfiguration.SigningKeys
            };
            handler.ValidateToken(idToken, validationParameters, out var validatedToken);
            return validatedToken as JwtSecurityToken;
        }

        /// <summary>
        /// Sends the access token to the discovery UserInfo endpoint; HTTP errors are reported
        /// inside the returned UserInfoResponse.
        /// </summary>
        public async Task<UserInfoResponse> GetUserInfoAsync(string accessToken)
        {
            using var client = new HttpClient();

            var request = new UserInfoRequest
            {
                Address = this._authorityConfiguration.UserInfoEndpoint,
                Token = accessToken
            };  

            return await client.GetUserInfoAsync(request);
        }

        public async Task<JwtSecurityToken> VerifyResponseAsync(HttpRequest request, string state, string nonce)
        {            
            string body;
            // Consumes the request body, so it can be read only once unless buffering is enabled
            // upstream.
            using (var reader = new StreamReader(request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }

            // The body is parsed as URL-encoded form fields, matching the form_post response mode.
            var queryString = HttpUtility.ParseQueryString(body);
            var id_token = queryString["id_token"];
            var returnedState = queryString["state"];

            // Validation runs before state is compared, so a bad token throws from ValidateIdToken
            // rather than as GOServerException.
            var token = ValidateIdToken(id_token);

            // Gives null when the token has no nonce claim, which then fails the comparison; more
            // than one nonce claim throws.
            var returnedNonce = token.Claims.Where(c => c.Type == "nonce").SingleOrDefault()?.Value;

            // Both must equal the values kept from GetAuthorizationUrl; a missing state field
            // reads as null and fails too.
            if (returnedState != state || returnedNonce != nonce)
            {
                throw new GOServerException("Invalid response from OAuth provider");
            }   
            return token;
        }
    }
}
