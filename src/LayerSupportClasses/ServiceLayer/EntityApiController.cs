/*
 * Provides a generic base for entity REST controllers. It turns by-id reads, paged lists, counts,
 * file downloads, saves and deletes into calls on an injected data provider, and maps the outcomes
 * to HTTP results. Most operations call the extension provider's OnRequestAction hook before and
 * after their main work, passing an action and a context string. The dataset variants reuse the
 * plain read methods with relation setup turned off, then wrap the entity in a container made by
 * the data object factory. Saves and deletes validate the antiforgery token first. Each protected
 * method maps ForbiddenAccessException to 403, GOServerException to its own status, and anything
 * else to a generic problem response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using NLog;

using Newtonsoft.Json;

using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions;
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.Settings;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer
{
	/// <summary>
	/// TENTITY_CONTAINER and TENTITY_COLLECTION_CONTAINER have no constraints, so the dataset
	/// methods cast the factory's container result to them at runtime. A mismatch throws
	/// InvalidCastException, which the generic catch turns into a problem response.
	/// </summary>
	public class EntityApiController<TENTITY, TENTITY_CONTAINER, TENTITY_COLLECTION_CONTAINER>
		: GOAbstractControllerBase
		where TENTITY : class, IDataObject
	{
		/// <summary>
		/// Read on every access to _showExceptionDetails and for the StorageContainer name in file
		/// downloads.
		/// </summary>
		protected IConfiguration _configuration;

		protected readonly IDataProviderTransaction _dataProviderTransaction;
		protected readonly IDataProvider<TENTITY> _dataProvider;
		protected readonly IDataObjectFactory<TENTITY> _dataObjectFactory;
		/// <summary>
		/// Receives a BEFORE_ and a JSON or JSON WRITE notification around most operations. Delete
		/// and file download only send the BEFORE_ notification.
		/// </summary>
		protected readonly IEntityApiExtensionProvider<TENTITY> _extensions;
		/// <summary>
		/// Resolves a data provider from the runtime entity instance and is used for deletes, so
		/// deletion does not go through _dataProvider.
		/// </summary>
		protected readonly IEntityDataProvider _entityDataProvider;
		protected readonly IApiFilterArgumentBuilder _apiFilterArgumentBuilder;
		private readonly IAntiforgery _antiforgery;
		
		/// <summary>
		/// Static and shared by every closed generic type of this controller, because the logger is
		/// created once per generic instantiation.
		/// </summary>
		private static readonly NLog.Logger techLogger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Re-resolved on each access. It takes every registered IStorageProvider and keeps the one
		/// whose runtime class name equals the StorageProvider setting. Single throws if none match
		/// or if more than one matches.
		/// </summary>
		protected IStorageProvider _storageProvider { get => _serviceProvider.GetServices<IStorageProvider>().Where(s => s.GetType().Name == _settingsProvider["StorageProvider"].ToString()).Single(); }

		public EntityApiController(
			IServiceProvider serviceProvider,
			IConfiguration configuration,
			ISettingsProvider settingsProvider,
			IDataProviderTransaction dataProviderTransaction,
			IDataProvider<TENTITY> dataProvider,
			IDataObjectFactory<TENTITY> dataObjectFactory,
			IEntityApiExtensionProvider<TENTITY> extensions,
			IEntityDataProvider entityDataProvider,
			IApiFilterArgumentBuilder apiFilterArgumentBuilder,
			IAntiforgery antiforgery) : base(serviceProvider, settingsProvider)
		{
			// The base constructor stores the service and settings providers, which
			// _storageProvider and the dataset creation steps read later through _serviceProvider
			// and _settingsProvider.
			_configuration = configuration;
			_dataProviderTransaction = dataProviderTransaction;
			_dataProvider = dataProvider;
			_dataObjectFactory = dataObjectFactory;
			_extensions = extensions;
			// Init runs once per controller instance, before any request method can call
			// OnRequestAction.
			_extensions.Init();
			_entityDataProvider = entityDataProvider;
			_apiFilterArgumentBuilder = apiFilterArgumentBuilder;
			_antiforgery = antiforgery;
		}

		/// <summary>
		/// Re-evaluated in every catch block. Full exception text goes into the problem detail only
		/// when the setting is present and converts to true; otherwise the detail is null.
		/// </summary>
		private bool _showExceptionDetails => _configuration["ShowExceptionDetails"] != Microsoft.Extensions.Primitives.StringValues.Empty && Convert.ToBoolean(_configuration["ShowExceptionDetails"]);

		/// <summary>
		/// Returns the entity wrapped in a dataset container, not the bare object graph.
		/// </summary>
		protected async Task<ActionResult<TENTITY_CONTAINER>> DoGetDataSetByIdAsync(List<string> pks, List<string> includes)
		{
			try
			{
				// Passing false skips InitializeRelationsToInclude, because the container
				// serializes the whole dataset.
				var taskResult = await DoGetByIdAsync(pks, includes, false);

				// With ActionResult<T>, Result is set when the inner call returned an action
				// result, such as NotFound or Problem, and Value is set when it returned an
				// entity. That error result is passed through unchanged.
				if (taskResult.Result != null)
				{
					return taskResult.Result;
				}

				var result = taskResult.Value;

				if (result == null)
				{
					return NotFound();
				}

				return (TENTITY_CONTAINER)_dataObjectFactory.CreateDataSetContainer(result);
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				// In Problem, the arguments are detail, instance, status code and title. The
				// exception message always becomes the title.
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				// The exception's Reason goes into the problem's instance field, and its own
				// status code is used.
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		/// <summary>
		/// Loads one entity by its primary key values together with the listed includes. The
		/// DataSet wrapper above calls it with isObjectGraphApi false.
		/// </summary>
		protected async Task<ActionResult<TENTITY>> DoGetByIdAsync(List<string> pks, List<string> includes, bool isObjectGraphApi = true)
		{
			try
			{
				// The BEFORE hook runs before the lookup, so it also fires for requests that end
				// in NotFound.
				_extensions.OnRequestAction(new ApiExtensionResponseData { action = "BYID", context = "BEFORE_BYID", data = null });

				// Pagination parameters are not needed here.
				// Pagination will happen on collections, not dependencies.
				var dataObject = _dataObjectFactory.CreateDataObject(pks);
				// The data object built from the key strings serves only as the lookup template,
				// and no extra provider parameters are passed.
				var result = await _dataProvider.GetAsync(dataObject, null, includes);

				if (result == null)
				{
					// The log records the factory type name, the comma-joined keys and the full
					// request URL.
					techLogger.Error("Can't get Entity by Id. DataObject:{0} pk:{1}: url:{2}", _dataObjectFactory.GetType().Name, string.Join(",", pks), Request.HttpContext.Request.GetEncodedUrl());
					return NotFound();
				}

				// Entities returned without a dataset get a fresh one from DI that contains just
				// this object, so the flag and relation setup below always have a dataset to act
				// on.
				if (result.ObjectsDataSet == null)
				{
					result.ObjectsDataSet = _serviceProvider.GetRequiredService<IObjectsDataSet>();
					result.ObjectsDataSet.AddObject(result);
				}

				// Technical properties are left out of the serialized response.
				result.ObjectsDataSet.SerializeTechnicalProperties = false;


				if (isObjectGraphApi)
				{
					// Limits the relations that are serialized to the requested includes for this
					// entity type.
					result.ObjectsDataSet.InitializeRelationsToInclude(typeof(TENTITY), includes);
				}


				_extensions.OnRequestAction(new ApiExtensionResponseData() { action = "BYID", context = "JSON", data = "" });

				return result;
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		/// <summary>
		/// Collection counterpart of DoGetDataSetByIdAsync: it reuses DoGetCollectionAsync without
		/// relation setup and wraps the whole collection in a container.
		/// </summary>
		protected async Task<ActionResult<TENTITY_COLLECTION_CONTAINER>> DoGetDataSetCollectionAsync(List<string> includes, string filter, string filterParameters, int pageNumber, int pageSize, string sortOrder, string sortColumn)
		{
			try
			{
				var taskResult = await DoGetCollectionAsync(includes, filter, filterParameters, pageNumber, pageSize, sortOrder, sortColumn, false);

				// Error results from the inner call, such as a problem response, are returned as
				// they are.
				if (taskResult.Result != null)
				{
					return taskResult.Result;
				}

				var result = taskResult.Value;

				if (result == null)
				{
					return NotFound();
				}

				return (TENTITY_COLLECTION_CONTAINER)_dataObjectFactory.CreateDataSetContainer(result);
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		/// <summary>
		/// Filters, sorts and pages a list of entities. filterParameters is a serialized argument
		/// string that the filter argument builder turns into values for the filter expression.
		/// </summary>
		protected async Task<ActionResult<DataObjectCollection<TENTITY>>> DoGetCollectionAsync(List<string> includes, string filter, string filterParameters, int pageNumber, int pageSize, string sortOrder, string sortColumn, bool isObjectGraphApi = true)

		{
			try
			{
				_extensions.OnRequestAction(new ApiExtensionResponseData { action = "LIST", context = "BEFORE_LIST", data = null });
				
				// Builds the order clause. With sortColumn "Name" and sortOrder "desc" it gives
				// "Name desc". With sortColumn "Name" and no order it gives "Name", because the
				// trailing space is trimmed. When sortColumn is empty, null, or the text "null" in
				// any case, only the trimmed sortOrder is used, so " asc " becomes "asc", and null
				// stays null.
				var orderBy = (string.IsNullOrEmpty(sortColumn) || sortColumn.ToLower() == "null") ? sortOrder?.Trim() : $"{sortColumn} {sortOrder}".Trim();

				var filterArguments = _apiFilterArgumentBuilder.DeserializeApiFilterArguments(filterParameters);

				// pageNumber and pageSize are passed to the provider unchecked, so any range
				// handling happens there.
				var result = await _dataProvider.GetCollectionAsync(null, filter, filterArguments, orderBy, pageNumber, pageSize, includes);

				if (isObjectGraphApi)
				{
					result.ObjectsDataSet.InitializeRelationsToInclude(typeof(TENTITY), includes);
				}


				_extensions.OnRequestAction(new ApiExtensionResponseData() { action = "LIST", context = "JSON", data = "" });

				return result;
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		/// <summary>
		/// Counts matching entities using the same filter handling as DoGetCollectionAsync, without
		/// paging or sorting.
		/// </summary>
		protected async Task<ActionResult<int>> DoCountAsync(string filter, string filterParameters)

		{
			try
			{
				_extensions.OnRequestAction(new ApiExtensionResponseData { action = "COUNT", context = "BEFORE_COUNT", data = null });

				var filterArguments = _apiFilterArgumentBuilder.DeserializeApiFilterArguments(filterParameters);

				var result = await _dataProvider.CountAsync(null, filter, filterArguments);

				_extensions.OnRequestAction(new ApiExtensionResponseData() { action = "COUNT", context = "JSON", data = "" });

				return result;
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		/// <summary>
		/// Streams a document stored on an entity. documentfieldname names a string property that
		/// holds the client file name, and a matching property with the suffix "InternalName" holds
		/// the storage name.
		/// </summary>
		protected async Task<IActionResult> DoGetFileAsync(List<string> pks, string documentfieldname)
		{
			try
			{
				_extensions.OnRequestAction(new ApiExtensionResponseData { action = "GETFILE", context = "BEFORE_GETFILE", data = null });
				// The "GetFileContext" parameter tells the data provider this load is for a file
				// download.
				var result = await _dataProvider.GetAsync(_dataObjectFactory.CreateDataObject(pks), null, null, null, new Dictionary<string, object>{{"GetFileContext", true}});

				if (result == null) return NotFound();

				// For example, documentfieldname "Contract" reads ContractInternalName for the
				// stored name and Contract for the download name.
				string documentInternalNameField = documentfieldname + "InternalName";
				string documentClientNameField = documentfieldname;
				var documentInternalNameProperty = result.GetType().GetProperty(documentInternalNameField);
				if (documentInternalNameProperty == null) throw new GOServerException($"Unknown property {documentInternalNameField}");
				var documentInternalNameAsObject = documentInternalNameProperty.GetValue(result);
				// A null property value also fails the string check, so an entity with no stored
				// file yields a GOServerException rather than a broken path.
				if (!(documentInternalNameAsObject is string)) throw new GOServerException($"Unproper datatype for property {documentInternalNameField}");
				var documentClientNameFieldProperty = result.GetType().GetProperty(documentClientNameField);
				if (documentClientNameFieldProperty == null) throw new GOServerException($"Unknown property {documentClientNameField}");
				var documentClientNameAsObject = documentClientNameFieldProperty.GetValue(result);
				if (!(documentClientNameAsObject is string)) throw new GOServerException($"Unproper datatype for property {documentClientNameField}");

				string documentInternalName = (string)documentInternalNameAsObject;
				string documentClientName = (string)documentClientNameAsObject;
				// Falls back to "files" when the StorageContainer setting is missing or empty.
				string storageContainer = String.IsNullOrEmpty(_configuration["StorageContainer"]) ? "files" : _configuration["StorageContainer"];

				Uri uri = new Uri(Request.GetEncodedUrl());
				// The file location is built from the current request's scheme, authority and
				// PathBase, followed by the container and the internal name. The storage provider
				// receives a full URL, not a relative path.
				string fileUrl = $"{uri.Scheme}://{uri.Authority.TrimEnd('/')}{Request.PathBase}/{storageContainer}/{documentInternalName}";

				var fileStream = await _storageProvider.GetFileStream(fileUrl, FileMode.Open);

				if (fileStream == null) {
					return NotFound();
				}

				// The content type is guessed from the extension of the internal name, not the
				// client name.
				var provider = new FileExtensionContentTypeProvider();

				string contentType;
				provider.TryGetContentType(documentInternalName, out contentType);

				// TryGetContentType leaves the value null for unknown extensions, so the generic
				// binary type is used instead.
				contentType = contentType ?? "application/octet-stream";

				// FileStreamResult writes and then disposes the stream. Passing the client name
				// makes the response a download with that name.
				return File(fileStream, contentType, documentClientName);
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}


		/// <summary>
		/// Creates or updates one entity from JSON. Whether it is a create or an update follows the
		/// object's IsNew flag.
		/// </summary>
		protected async Task<ActionResult<TENTITY>> DoPostAsync(string entityAsJson, List<string> include)
		{
			try
			{
				// The token is checked before anything is deserialized. Any failure, whatever its
				// type, becomes a 403 with a fixed message.
				await _antiforgery.ValidateRequestAsync(HttpContext);
			}
			catch
			{
				return Problem(null, null, 403, "Invalid or missing CSRF token.");
			}

			try
			{
				// This method will deserialize proper object instance, it will deal with polymorphism.
				var objectToSave = _dataObjectFactory.DeserializeObject(entityAsJson, _jsonSerializerSettings);

				// A freshly deserialized object has no dataset, so one is taken from DI. IsDirty
				// is set so the save writes the object even though it was never loaded.
				if (objectToSave != null) { 
					var dataset = _serviceProvider.GetRequiredService<IObjectsDataSet>();
					dataset.AddObject(objectToSave);
					objectToSave.IsDirty = true;
				}
				
				objectToSave?.ObjectsDataSet.EnsureInitialized();
				// Indexes are rebuilt after the object joins the dataset, so that lookups inside
				// the dataset find it during the save.
				objectToSave?.ObjectsDataSet.ReconstructIndexes();

				if (objectToSave == null) return BadRequest();

				// The extension sees CREATE or UPDATE depending on whether the deserialized object
				// is new.
				_extensions.OnRequestAction(new ApiExtensionResponseData { action = objectToSave.IsNew ? "CREATE" : "UPDATE", context = "BEFORE SAVE", data = "" });

				var result = await _dataProvider.SaveAsync(objectToSave, null, include);

				if (result == null)
				{
					// A null save result counts as NotFound, except when the object was marked for
					// deletion. In that case null is returned instead of an error result.
					if (!objectToSave.IsMarkedForDeletion) return NotFound();
					return null;
				}

				result.ObjectsDataSet.SerializeTechnicalProperties = false;
				// Unlike DoPostDataSetAsync, the object graph response limits the serialized
				// relations to the requested includes.
				result.ObjectsDataSet.InitializeRelationsToInclude(typeof(TENTITY), include);

				// The result is serialized with the controller's JSON settings just to pass it to
				// the hook. The action result is serialized again separately by the framework.
				_extensions.OnRequestAction(new ApiExtensionResponseData { action = objectToSave.IsNew ? "CREATE" : "UPDATE", context = "JSON WRITE", data = JsonConvert.SerializeObject(result, _jsonSerializerSettings) });
				return result;
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		/// <summary>
		/// Saves an entity posted as a dataset container and answers with a container rather than
		/// the bare object.
		/// </summary>
		protected async Task<ActionResult<TENTITY_CONTAINER>> DoPostDataSetAsync(string entityAsJson, List<string> include)
		{
			try
			{
				await _antiforgery.ValidateRequestAsync(HttpContext);
			}
			catch
			{
				return Problem(null, null, 403, "Invalid or missing CSRF token.");
			}

			try
			{
				// This method will deserialize proper object instance, it will deal with polymorphism.
				var objectToSave = _dataObjectFactory.DeserializeFromContainer(entityAsJson, _jsonSerializerSettings);

				if (objectToSave == null) return BadRequest();

				// An existing, unmodified object is merged into its stored copy. The database
				// object's dataset receives the posted object through AddOrReplaceObject, and the
				// save then continues with the loaded object and its dataset.
				if (!objectToSave.IsNew && !objectToSave.IsDirty) { // Process was only via Api. We don't have to retrieve the object from database, deserialized object is enough, but we still need to do some clean up using objectsdataset

					var objectFromDatabase = await _dataProvider.GetAsync(objectToSave);
					// A posted object that claims to exist but cannot be loaded ends as NotFound
					// before any save.
					if (objectFromDatabase == null) return NotFound();
					objectFromDatabase.ObjectsDataSet.AddOrReplaceObject(objectToSave);
					objectToSave = objectFromDatabase;
				}

				objectToSave?.ObjectsDataSet.EnsureInitialized();
				objectToSave?.ObjectsDataSet.ReconstructIndexes();

				_extensions.OnRequestAction(new ApiExtensionResponseData { action = objectToSave.IsNew ? "CREATE" : "UPDATE", context = "BEFORE SAVE", data = "" });

				var result = await _dataProvider.SaveAsync(objectToSave, null, include);

				if (result == null)
				{
					// Same rule as DoPostAsync: a missing result is NotFound unless the object was
					// being deleted.
					if (!objectToSave.IsMarkedForDeletion) return NotFound();
					return null;
				}

				result.ObjectsDataSet.SerializeTechnicalProperties = false;

				// Serialize as DataSet
				var dataToReturn = (TENTITY_CONTAINER)_dataObjectFactory.CreateDataSetContainer(result);

				_extensions.OnRequestAction(new ApiExtensionResponseData { action = objectToSave.IsNew ? "CREATE" : "UPDATE", context = "JSON WRITE", data = JsonConvert.SerializeObject(dataToReturn, _jsonSerializerSettings) });
				return dataToReturn;
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}


		/// <summary>
		/// Builds a key-only entity from the primary key strings and hands it to the entity
		/// overload. That overload repeats the antiforgery check, so callers of either overload are
		/// guarded.
		/// </summary>
		protected async Task<ActionResult<string>> DoDeleteAsync(List<string> pks, bool dry)
		{
			try
			{
				await _antiforgery.ValidateRequestAsync(HttpContext);
			}
			catch
			{
				return Problem(null, null, 403, "Invalid or missing CSRF token.");
			}

			try
			{
				// Only the key values are set here. The overload loads the full stored object
				// before deleting it.
				var objectToDelete = _dataObjectFactory.CreateDataObject(pks);

				return await DoDeleteAsync(objectToDelete, dry);
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		/// <summary>
		/// Deletes one entity, or with dry set, reports what a delete would touch without
		/// committing it.
		/// </summary>
		protected async Task<ActionResult<string>> DoDeleteAsync(TENTITY objectToDelete, bool dry)
		{
			try
			{
				await _antiforgery.ValidateRequestAsync(HttpContext);
			}
			catch
			{
				return Problem(null, null, 403, "Invalid or missing CSRF token.");
			}

			try
			{
				// The BEFORE hook fires even when the entity turns out to be null or missing.
				_extensions.OnRequestAction(new ApiExtensionResponseData { action = "DELETE", context = "BEFORE_DATA_DELETE", data = null });
				if (objectToDelete == null) return NotFound();

				// A caller-supplied entity may carry a dataset. It is initialized and re-indexed
				// before the lookup, just as the save paths do.
				if (objectToDelete != null && objectToDelete.ObjectsDataSet != null) {
					objectToDelete.ObjectsDataSet.EnsureInitialized();
					objectToDelete.ObjectsDataSet.ReconstructIndexes();
				}

				// The stored copy is what gets deleted, so a stale or partial client object never
				// reaches the provider.
				var objectFromDatabase = await _dataProvider.GetAsync(objectToDelete, null, null, null, null, true);
				if (objectFromDatabase == null) return NotFound();

				// The provider is chosen from the loaded instance, and its DeleteAsync is called
				// without knowing the concrete entity type.
				var provider = _entityDataProvider.GetDataProviderForEntity(objectFromDatabase);

				if (dry) {
					// The dry run returns 200 with a string body: either the serialized list of
					// resolved items or a plain confirmation text.
					return Ok(await DoDryDeleteAsync(objectFromDatabase, provider));
				}

				await provider.DeleteAsync(objectFromDatabase);

				// A real delete answers 204 with no body.
				return NoContent();
			}
			catch (ForbiddenAccessException httpForbiddenEx)
			{
				return Problem(_showExceptionDetails ? httpForbiddenEx.ToString() : null, null, 403, httpForbiddenEx.Message);
			}
			catch (GOServerException httpProblemEx)
			{
				return Problem(_showExceptionDetails ? httpProblemEx.ToString() : null, httpProblemEx.Reason, httpProblemEx.HttpResponseCode, httpProblemEx.Message);
			}
			catch (Exception ex)
			{
				// There is an issue 
				return Problem(_showExceptionDetails ? ex.ToString() : null, null, null, ex.Message);
			}
		}

		// For backwards compatibility
		private async Task<string> DoDryDeleteAsync(IDataObject instance, object provider) {
			// The dry run joins a transaction named "Delete.DryRun" and sets the DryDelete flag in
			// its shared parameters. It then invokes the provider's DeleteAsync through dynamic
			// dispatch, because the provider arrives typed as object, and passes the transaction
			// parameters by name.
			try {
				await _dataProviderTransaction.JoinAsync("Delete.DryRun");

				_dataProviderTransaction.Parameters.Add(ParameterKeys.DryDelete, true);
				dynamic theProvider = provider;
				await theProvider.DeleteAsync(instance, parameters: _dataProviderTransaction.Parameters);
			}
			catch(Exception) {
				// Any failure aborts the joined transaction and rethrows, so the caller's catch
				// blocks produce the HTTP problem response.
				await _dataProviderTransaction.AbortAsync();
				throw;
			}

			// The DeleteStack, when present in the transaction parameters after the dry delete, is
			// read with a safe cast. Its Resolved items are serialized as the result.
			var deleteStack = _dataProviderTransaction.Parameters.ContainsKey(ParameterKeys.DeleteStack) ?
						_dataProviderTransaction.Parameters[ParameterKeys.DeleteStack] as DeleteStack
						: null;

			if (deleteStack != null) {
				return Newtonsoft.Json.JsonConvert.SerializeObject(deleteStack.Resolved);
			}
			else {
				// With no delete stack, the transaction is aborted and a fixed confirmation text
				// is returned in place of a list.
				await _dataProviderTransaction.AbortAsync();
				return "dry run ok";
			} 
		}
	}
}
