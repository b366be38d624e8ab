using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer.Extensions;
using QuaraDor.Practices.Logging;
using QuaraDor.Practices.Settings;

namespace Sample.Controllers;

/// <summary>
/// The application's component services: the CSRF token that the SDK client (BaseService) asks for before it writes.
/// The token goes back in the header X-CSRF-TOKEN, with the antiforgery cookie this answer sets.
/// </summary>
public class GOServicesController : GOControllerBase
{
	private readonly IAntiforgery _antiforgery;

	public GOServicesController(IServiceProvider serviceProvider, ISettingsProvider settingsProvider, ILogEngine logEngine, IAntiforgery antiforgery)
		: base(serviceProvider, settingsProvider, logEngine)
	{
		_antiforgery = antiforgery;
	}

	[HttpGet("dataset/api/goservices/csrf-token")]
	public ActionResult<Dictionary<string, string>> GetCsrfToken()
	{
		Extensions.OnRequestAction(new ApiExtensionResponseData { action = "CSRFTOKEN", context = "BEFORE_CSRFTOKEN" });
		var tokens = _antiforgery.GetAndStoreTokens(HttpContext);
		return new Dictionary<string, string> { ["csrfToken"] = tokens.RequestToken };
	}
}
