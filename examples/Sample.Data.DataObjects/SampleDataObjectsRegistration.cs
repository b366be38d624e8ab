using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using QuaraDor.Practices.Datalayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.DataLayer.Extensions;
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using QuaraDor.Practices.Logging;
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.Settings;

namespace Sample.Data.DataObjects;

/// <summary>
/// The one registration of the sample application's data layer: the library's services that it uses and the sample model.
/// The host supplies IConfiguration (with "RootNamespace" = <see cref="RootNamespace"/> for the JSON settings).
/// A DI scope is one unit of work: its transaction, its store transaction and its data providers.
/// </summary>
public static class SampleDataObjectsRegistration
{
	public const string RootNamespace = "Sample";

	public static IServiceCollection AddSampleDataObjects(this IServiceCollection services)
	{
		services.AddQuaraDorPracticesDataLayer();

		services.TryAddSingleton<SampleStore>();
		services.AddScoped<IDataTransactionAdapter, SampleStoreTransaction>();
		services.AddTransient<IObjectsDataSet, SampleObjectsDataSet>();
		services.AddScoped<IAutoInclude, SampleAutoInclude>();
		services.AddScoped(typeof(IDataProviderDispatcher<>), typeof(SampleDataProviderDispatcher<>));

		services.AddEntity<CustomerDataObject, CustomerContainer, CustomerCollectionContainer>();
		services.AddEntity<OrderDataObject, OrderContainer, OrderCollectionContainer>();
		services.AddTransient<IDataProviderExtension<CustomerDataObject>, CustomerDeleteHandler>();
		services.AddTransient<IDataProviderExtension<OrderDataObject>, OrderDeleteHandler>();
		return services;
	}

	/// <summary>An entity: its objects, its factory and its data provider.</summary>
	private static void AddEntity<TENTITY, TCONTAINER, TCOLLECTION_CONTAINER>(this IServiceCollection services)
		where TENTITY : SampleDataObject
		where TCONTAINER : DataSetContainer<TENTITY>, new()
		where TCOLLECTION_CONTAINER : DataSetCollectionContainer<TENTITY>, new()
	{
		services.AddTransient<TENTITY>();
		services.AddScoped<IDataObjectFactory<TENTITY>, SampleDataObjectFactory<TENTITY, TCONTAINER, TCOLLECTION_CONTAINER>>();
		services.AddScoped<IDataProvider<TENTITY>, SampleDataProvider<TENTITY>>();
	}

	/// <summary>The library's own services that its data layer resolves.</summary>
	public static IServiceCollection AddQuaraDorPracticesDataLayer(this IServiceCollection services)
	{
		services.AddHttpContextAccessor();
		services.TryAddSingleton<ISettingsProvider, SettingsProvider>();
		services.TryAddSingleton<ILogEngine, LogEngine>();
		services.TryAddScoped<IThreadContext, ThreadContext>();

		services.TryAddScoped<DatabaseTransaction>();
		services.TryAddScoped<IDataProviderTransaction>(sp => sp.GetRequiredService<DatabaseTransaction>());
		services.TryAddScoped<IClientTransaction>(sp => sp.GetRequiredService<DatabaseTransaction>());
		services.TryAddScoped<IParameterisedTransaction>(sp => sp.GetRequiredService<DatabaseTransaction>());
		services.TryAddScoped<ITransactionProvider, TransactionProvider>();

		services.TryAddScoped<IEntityDataProvider, EntityDataProvider>();
		services.TryAddScoped<IDataProviderDeleteStrategy, DeleteResolver>();
		services.TryAddTransient<DeleteStack>();
		services.TryAddSingleton<IDeleteBlockageExplanationProvider, DeleteBlockageExplanationProvider>();
		services.TryAddSingleton<ISaveDependencyResolver, SaveDependencyResolver>();
		return services;
	}
}
