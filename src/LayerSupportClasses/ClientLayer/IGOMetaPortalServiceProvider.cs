/*
 * Exposes an IServiceProvider through Current for resolving services.
 */
namespace QuaraDor.Practices.LayerSupportClasses.ClientLayer;

public interface IGOMetaPortalServiceProvider
{
	IServiceProvider Current { get; }
}
