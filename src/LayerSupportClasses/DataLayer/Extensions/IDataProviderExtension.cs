namespace QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;

/// <summary>
/// An extension of a data provider: subscribes to its events when the provider initialises it.
/// </summary>
public interface IDataProviderExtension
{
	void Init(IDataProvider dataProvider);
}

/// <summary>
/// Binds an extension to the entity type TENTITY; adds no members of its own.
/// </summary>
public interface IDataProviderExtension<TENTITY> : IDataProviderExtension
{
}
