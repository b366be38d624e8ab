using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using QuaraDor.Practices.Datalayer;
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.Attributes;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using QuaraDor.Practices.ORMSupportClasses;

namespace Sample.Data.DataObjects;

/// <summary>
/// The data provider of a sample entity over the store, through the store transaction that the library's
/// transaction put in the parameters. Filter and order predicates use the Dynamic LINQ syntax ("Name == @0", "Name desc").
/// </summary>
public class SampleDataProvider<TENTITY> : DataProvider<TENTITY> where TENTITY : SampleDataObject
{
	public SampleDataProvider(IServiceProvider serviceProvider,
		IDataProviderTransaction transaction,
		IEntityDataProvider entityDataProvider,
		IDataProviderDispatcher<TENTITY> dispatcher,
		IDataProviderDeleteStrategy dataProviderDeleteStrategy,
		IAutoInclude autoInclude,
		IThreadContext threadContext,
		IDataProviderTransaction dataProviderTransaction)
		: base(serviceProvider, transaction, entityDataProvider, dispatcher, dataProviderDeleteStrategy, autoInclude, threadContext, dataProviderTransaction)
	{
	}

	private SampleStoreTransaction Store(Dictionary<string, object> parameters) =>
		(SampleStoreTransaction)(parameters != null && parameters.TryGetValue(ParameterKeys.DataAccessAdapter, out var adapter)
			? adapter
			: _serviceProvider.GetRequiredService<IDataTransactionAdapter>());

	private IQueryable<TENTITY> Query(Dictionary<string, object> parameters, LambdaExpression securityFilterExpression,
		string filterPredicate = null, object[] filterArguments = null)
	{
		var rows = Store(parameters).Rows<TENTITY>().AsQueryable();
		if (securityFilterExpression != null)
		{
			var visible = securityFilterExpression.Compile();
			rows = rows.Where(r => (bool)visible.DynamicInvoke(r)).AsQueryable();
		}
		if (!string.IsNullOrEmpty(filterPredicate)) rows = rows.Where(filterPredicate, filterArguments ?? Array.Empty<object>());
		return rows;
	}

	private TENTITY Load(TENTITY row)
	{
		var dataObject = _serviceProvider.GetRequiredService<TENTITY>();
		dataObject.CopyValuesFrom(row, false);
		return dataObject;
	}

	protected override Task<TENTITY> DoGetAsync(TENTITY entity, LambdaExpression securityFilterExpression,
		List<string> includes, IObjectsDataSet context, Dictionary<string, object> parameters)
	{
		var row = Query(parameters, securityFilterExpression).FirstOrDefault(r => r.Id == entity.Id);
		if (row == null) return Task.FromResult<TENTITY>(null);

		var result = Load(row);
		context.AddObject(result);
		return Task.FromResult(result);
	}

	/// <summary>Pages here (pageNumber from 1) unless the late paging option leaves it to the library.</summary>
	protected override Task<DataObjectCollection<TENTITY>> DoGetCollectionAsync(LambdaExpression filterExpression,
		string dynamicFilterExpression, object[] dynamicFilterArguments, string orderByPredicate, int pageNumber,
		int pageSize, List<string> includes, IObjectsDataSet context, Dictionary<string, object> parameters)
	{
		var rows = Query(parameters, filterExpression, dynamicFilterExpression, dynamicFilterArguments);
		if (!string.IsNullOrEmpty(orderByPredicate)) rows = rows.OrderBy(orderByPredicate);
		if (pageNumber > 0 && pageSize > 0 && !ParameterKeys.IsOptionEnabled(parameters, ParameterKeys.DataProviderGetCollectionLatePaging))
			rows = rows.Skip((pageNumber - 1) * pageSize).Take(pageSize);

		var result = new DataObjectCollection<TENTITY> { ObjectsDataSet = context };
		result.AddRange(rows.ToList().Select(Load));
		return Task.FromResult(result);
	}

	protected override Task<int> DoCountAsync(LambdaExpression filterExpression, string dynamicFilterExpression,
		object[] dynamicFilterArguments, IObjectsDataSet context, Dictionary<string, object> parameters)
	{
		return Task.FromResult(Query(parameters, filterExpression, dynamicFilterExpression, dynamicFilterArguments).Count());
	}

	/// <summary>
	/// Writes the entity, or with deep mapping the new and dirty objects of its data set in save order, deletes those
	/// marked for deletion, and returns the entity read back (null when it was deleted or is out of the filter).
	/// </summary>
	protected override Task<TENTITY> DoSaveAsync(TENTITY entity, LambdaExpression securityFilterExpression,
		List<string> includes, IObjectsDataSet context, Dictionary<string, object> parameters)
	{
		var store = Store(parameters);
		var saveSet = ParameterKeys.IsOptionEnabled(parameters, ParameterKeys.DeepDataMapping) && entity.ObjectsDataSet != null
			? _serviceProvider.GetRequiredService<ISaveDependencyResolver>().Sort(entity.ObjectsDataSet)
				.Concat(entity.ObjectsDataSet.GetAllObjects().Where(o => o.IsMarkedForDeletion)).Distinct().ToList()
			: new List<IDataObject> { entity };
		if (!saveSet.Contains(entity)) saveSet.Add(entity);

		foreach (SampleDataObject dataObject in saveSet)
		{
			if (!dataObject.IsMarkedForDeletion) store.Write(dataObject);
			else if (!dataObject.IsNew) store.Delete(dataObject);
		}

		if (entity.IsMarkedForDeletion) return Task.FromResult<TENTITY>(null);
		return DoGetAsync(entity, securityFilterExpression, includes, context, parameters);
	}

	/// <summary>
	/// In the resolving phase of a delete, the entity is resolved as it is (the store has nothing to check);
	/// in the deleting phase, its row is deleted.
	/// </summary>
	protected override Task DoDeleteAsync(TENTITY entity, LambdaExpression securityFilterExpression,
		IObjectsDataSet context, Dictionary<string, object> parameters)
	{
		if (parameters != null && parameters.TryGetValue(ParameterKeys.DeleteStack, out var value)
			&& value is DeleteStack deleteStack && deleteStack.Phase == DeletePhase.Resolving)
		{
			deleteStack.MarkResolved(entity);
			return Task.CompletedTask;
		}

		var row = Query(parameters, securityFilterExpression).FirstOrDefault(r => r.Id == entity.Id)
			?? throw new ResourceNotFoundException($"{typeof(TENTITY).Name} {entity.Id} was not found");
		Store(parameters).Delete(row);
		return Task.CompletedTask;
	}
}

/// <summary>
/// Loads the relations named by the includes ("Orders", "Customer", "Orders.Customer") into the context, through
/// the related entity's data provider: the relation is the [NavigationProperty] of that name, joined by the [ForeignKey]
/// that names the other entity.
/// </summary>
public class SampleDataProviderDispatcher<TENTITY> : IDataProviderDispatcher<TENTITY> where TENTITY : SampleDataObject
{
	private readonly IServiceProvider _serviceProvider;

	public SampleDataProviderDispatcher(IServiceProvider serviceProvider)
	{
		_serviceProvider = serviceProvider;
	}

	public Task DispatchForEntityAsync(TENTITY entity, List<string> includes, IObjectsDataSet context,
		Dictionary<string, object> parameters, bool skipSecurity = false)
	{
		return DispatchForEntityCollectionAsync(new[] { entity }, includes, context, parameters, skipSecurity);
	}

	public async Task DispatchForEntityCollectionAsync(IEnumerable<TENTITY> entities, List<string> includes,
		IObjectsDataSet context, Dictionary<string, object> parameters, bool skipSecurity = false)
	{
		foreach (var relation in includes.GroupBy(i => i.Split('.')[0], StringComparer.OrdinalIgnoreCase))
		{
			var property = typeof(TENTITY).GetProperty(relation.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			var navigation = property?.GetCustomAttribute<NavigationPropertyAttribute>()
				?? throw new GOServerException("unknownInclude", $"{typeof(TENTITY).Name} has no relation '{relation.Key}'");
			var relatedType = navigation.IsCollection ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
			var subIncludes = relation.Where(i => i.Contains('.')).Select(i => i.Substring(i.IndexOf('.') + 1)).ToList();
			dynamic provider = _serviceProvider.GetRequiredService(typeof(IDataProvider<>).MakeGenericType(relatedType));

			foreach (var entity in entities.ToList())
			{
				if (navigation.IsCollection)
				{
					var foreignKey = relatedType.GetProperties().First(p => p.GetCustomAttribute<ForeignKeyAttribute>()?.RelatedEntity == typeof(TENTITY).Name);
					await provider.GetCollectionAsync(null, foreignKey.Name + " == @0", new object[] { entity.Id }, null, 0, 0, subIncludes, context, parameters, skipSecurity);
				}
				else
				{
					var foreignKey = typeof(TENTITY).GetProperties().First(p => p.GetCustomAttribute<ForeignKeyAttribute>()?.RelatedEntity == relatedType.Name);
					dynamic related = _serviceProvider.GetRequiredService(relatedType);
					related.Id = (Guid)foreignKey.GetValue(entity);
					await provider.GetAsync(related, null, subIncludes, context, parameters, skipSecurity);
				}
			}
		}
	}
}

/// <summary>The sample loads no relation unless asked: the includes stay as the caller gave them.</summary>
public class SampleAutoInclude : IAutoInclude
{
	public void Resolve(List<string> includes)
	{
	}
}
