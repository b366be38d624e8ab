using Microsoft.AspNetCore.Antiforgery;
using QuaraDor.Practices.LayerSupportClasses.Features.Security.SAML20;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions;
using Sample.Data.DataObjects;

namespace Sample;

/// <summary>
/// The sample application: the host's part for the library, as a generated application does it. It registers the
/// library's services and the sample data objects, serves an entity API per entity ("dataset/api/&lt;entity&gt;/..." in
/// data-set JSON, "api/&lt;entity&gt;/..." in object-graph JSON), the CSRF token the SDK client asks for, the files of the
/// storage named by the setting StorageProvider, and SAML sign-in on /saml/login.
/// Paths in the settings (StorageContainerFilePath, SAMLConfiguration:IdpMetadataFile) are relative to the content root.
/// </summary>
public static class SampleApplication
{
	public const string CsrfHeader = "X-CSRF-TOKEN";

	/// <param name="configure">Runs before the application's own registrations: settings, URLs or services of a host that embeds it.</param>
	public static WebApplication Build(string[] args, Action<WebApplicationBuilder> configure = null)
	{
		var builder = WebApplication.CreateBuilder(args);
		configure?.Invoke(builder);
		foreach (var path in new[] { "StorageContainerFilePath", "SAMLConfiguration:IdpMetadataFile" })
		{
			if (!string.IsNullOrEmpty(builder.Configuration[path]))
				builder.Configuration[path] = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration[path]);
		}

		var services = builder.Services;
		services.AddSampleDataObjects();
		services.AddSingleton<IApiFilterArgumentBuilder, ApiFilterArgumentBuilder>();
		services.AddSingleton(typeof(IEntityApiExtensionProvider<>), typeof(EntityApiExtensionProvider<>));
		services.AddSingleton<IComponentApiExtensionProvider, ComponentApiExtensionProvider>();
		services.AddScoped<IServicePath, ServicePath>();
		services.AddScoped<IStorageProvider, FileSystemStorageProvider>();
		services.AddScoped<IStorageProvider, AzureStorageProvider>();
		services.AddSingleton<SAMLCore>();
		services.AddAntiforgery(options => options.HeaderName = CsrfHeader);
		services.AddControllers(options => options.Filters.Add<ObjectGraphOrDataSetSerializationFilterAttribute>())
			.AddApplicationPart(typeof(SampleApplication).Assembly).AddNewtonsoftJson();

		var app = builder.Build();
		app.Map("/saml/login", saml => saml.UseSAMLConnectMiddleware());
		app.MapControllers();
		return app;
	}
}
