/*
 * Declares an OpenID Connect client. It loads the provider configuration for a user, builds the
 * authorization URL, verifies the response, validates ID tokens and fetches user info.
 */
using IdentityModel.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;

namespace QuaraDor.Practices.LayerSupportClasses.Features.Security.OAuth
{
    public interface IOAuthProvider
    {
        Task<OpenIdConnectConfiguration> InitializeAsync(string username);
        (string url, string codeVerifier, string nonce) GetAuthorizationUrl(string username, string state);
        JwtSecurityToken ValidateIdToken(string idToken);
        Task<UserInfoResponse> GetUserInfoAsync(string accessToken);
        Task<JwtSecurityToken> VerifyResponseAsync(HttpRequest request, string state, string nonce);
    }
}
