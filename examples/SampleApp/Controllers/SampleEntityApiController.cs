using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions;
using QuaraDor.Practices.ORMSupportClasses;
using QuaraDor.Practices.Settings;

namespace Sample.Controllers;

/// <summary>
/// The entity API of a sample entity on the routes the SDK client calls, "[controller]" being the entity's name:
/// under "dataset/api/" the JSON of data-set mode (containers), under "api/" the object-graph JSON (ByRef=true keeps references).
/// Includes are comma separated ("include=Orders,Orders.Customer"); filters use the data provider's syntax ("Name == @0"),
/// their arguments are ApiFilterArgument JSON.
/// </summary>
public abstract class SampleEntityApiController<TENTITY, TCONTAINER, TCOLLECTION_CONTAINER>
	: EntityApiController<TENTITY, TCONTAINER, TCOLLECTION_CONTAINER>
	where TENTITY : class, IDataObject
{
	protected SampleEntityApiController(IServiceProvider services) : base(services,
		services.GetRequiredService<IConfiguration>(),
		services.GetRequiredService<ISettingsProvider>(),
		services.GetRequiredService<IDataProviderTransaction>(),
		services.GetRequiredService<IDataProvider<TENTITY>>(),
		services.GetRequiredService<IDataObjectFactory<TENTITY>>(),
		services.GetRequiredService<IEntityApiExtensionProvider<TENTITY>>(),
		services.GetRequiredService<IEntityDataProvider>(),
		services.GetRequiredService<IApiFilterArgumentBuilder>(),
		services.GetRequiredService<IAntiforgery>())
	{
	}

	private static List<string> Keys(string id) => new() { id };

	private static List<string> Includes(string include) =>
		string.IsNullOrEmpty(include) ? new List<string>() : include.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

	[HttpGet("api/[controller]/byid/{id}")]
	public Task<ActionResult<TENTITY>> GetById(string id, string include) => DoGetByIdAsync(Keys(id), Includes(include));

	[HttpGet("dataset/api/[controller]/byid/{id}")]
	public Task<ActionResult<TCONTAINER>> GetDataSetById(string id, string include) => DoGetDataSetByIdAsync(Keys(id), Includes(include));

	[HttpGet("api/[controller]/list")]
	public Task<ActionResult<DataObjectCollection<TENTITY>>> GetCollection(string include, string filter, string filterParameters,
		int pageNumber, int pageSize, string sortOrder, string sortColumn) =>
		DoGetCollectionAsync(Includes(include), filter, filterParameters, pageNumber, pageSize, sortOrder, sortColumn);

	[HttpGet("dataset/api/[controller]/list")]
	public Task<ActionResult<TCOLLECTION_CONTAINER>> GetDataSetCollection(string include, string filter, string filterParameters,
		int pageNumber, int pageSize, string sortOrder, string sortColumn) =>
		DoGetDataSetCollectionAsync(Includes(include), filter, filterParameters, pageNumber, pageSize, sortOrder, sortColumn);

	[HttpGet("api/[controller]/count"), HttpGet("dataset/api/[controller]/count")]
	public Task<ActionResult<int>> Count(string filter, string filterParameters) => DoCountAsync(filter, filterParameters);

	/// <summary>Creates or updates the entity of the form field "entity" (its JSON; "IsNew": true for a new one).</summary>
	[HttpPost("api/[controller]")]
	public Task<ActionResult<TENTITY>> Post([FromForm] string entity, [FromForm] string include) => DoPostAsync(entity, Includes(include));

	[HttpPost("dataset/api/[controller]")]
	public Task<ActionResult<TCONTAINER>> PostDataSet([FromForm] string entity, [FromForm] string include) => DoPostDataSetAsync(entity, Includes(include));

	/// <summary>Deletes the entity (204), or with dry=true answers the objects its delete would delete, as JSON.</summary>
	[HttpDelete("api/[controller]/{id}"), HttpDelete("dataset/api/[controller]/{id}")]
	public Task<ActionResult<string>> Delete(string id, bool dry) => DoDeleteAsync(Keys(id), dry);

	/// <summary>The file of a document field ("Invoice": its file in storage is named by "InvoiceInternalName").</summary>
	[HttpGet("api/[controller]/file/{id}/{fieldName}"), HttpGet("dataset/api/[controller]/file/{id}/{fieldName}")]
	public Task<IActionResult> GetFile(string id, string fieldName) => DoGetFileAsync(Keys(id), fieldName);
}
