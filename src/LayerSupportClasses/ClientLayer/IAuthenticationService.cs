/*
 * Authenticates in three ways: with no arguments, with a username and password, or with bearer and
 * application tokens.
 */
namespace QuaraDor.Practices.LayerSupportClasses.ClientLayer;

public interface IAuthenticationService
{
	void Authenticate();
	void Authenticate(string username, string password);
	void AuthenticateWithBearerToken(string bearerToken, string applicationToken); 
}
