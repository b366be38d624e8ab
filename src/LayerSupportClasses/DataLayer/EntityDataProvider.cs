/*
 * Turns an entity instance into a provider lookup by closing IDataProvider<> over its runtime type
 * and asking the container.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

/// <summary>
/// Finds the data provider registered for an entity's type (IDataProvider&lt;T&gt;).
/// </summary>
public class EntityDataProvider : IEntityDataProvider
{
	private readonly IServiceProvider _serviceProvider;

	public EntityDataProvider(IServiceProvider serviceProvider)
	{
		_serviceProvider = serviceProvider;
	}

	public IDataProvider GetDataProviderForEntity(IDataObject entity)
	{
		// A null entity throws here; an unregistered type makes GetService return null, which the
		// cast passes on.
		return (IDataProvider)_serviceProvider.GetService(typeof(IDataProvider<>).MakeGenericType(entity.GetType()));
	}
}
