/*
 * Base class for services that call a remote dataset API. It works out the base and service URLs
 * and lazily builds JSON serializer settings from the service provider. It reads per-call options
 * from a parameter dictionary, falling back to configuration or fixed defaults, and it fetches a
 * CSRF token. BaseUrl is resolved once and then cached, so later changes to the thread context do
 * not reach an instance unless the setter is used.
 */
using QuaraDor.Practices.LayerSupportClasses.DataLayer;
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using QuaraDor.Practices.Settings;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer;

public abstract class BaseService 
{
    protected readonly IServiceProvider _serviceProvider;
    protected readonly IConfiguration _configuration;
    protected readonly IThreadContext _threadContext;
    public const string WebRequestTimeout = "WebRequestTimeout";

    private string _baseUrl;
    protected string _endpointName;
    private readonly object _lockSerializationSettings = new();
    private JsonSerializerSettings __jsonSerializerSettings;

    public BaseService(IServiceProvider provider, IConfiguration configuration, IThreadContext threadContext)
    {
        _serviceProvider = provider;
        _configuration = configuration;
        _threadContext = threadContext;
    }

    public string BaseUrl
    {
        get
        {
            // The first read takes the thread context's URL and otherwise builds one from
            // configuration. For example, BaseURL "root/" and ApplicationName "app" give
            // "root/app/". Setting the property to null makes the next read resolve it again.
            if (_baseUrl == null)
            {
                _baseUrl = _threadContext.BaseUrl;
                if (string.IsNullOrEmpty(_baseUrl))
                {
                    _baseUrl = _configuration["BaseURL"].TrimEnd('/').TrimEnd('\\') + "/" + _configuration["ApplicationName"] + "/";
                }
            }
            return _baseUrl;
        }
        set => _baseUrl = value;
    }

    /// <summary>
    /// With that base and the endpoint name "orders", this gives "root/app/dataset/api/orders/".
    /// </summary>
    protected string _serviceUrl => BaseUrl.TrimEnd('/').TrimEnd('\\') + "/dataset/api/" + _endpointName + "/";

    protected JsonSerializerSettings _jsonSerializerSettings
    {
        get
        {
            // The lock makes concurrent first reads create a single settings instance.
            // ActivatorUtilities fills the constructor arguments from the provider.
            lock (_lockSerializationSettings)
            {
                if (__jsonSerializerSettings == null)
                {
                    __jsonSerializerSettings = ActivatorUtilities.CreateInstance<DataSetSerializationSettings>(_serviceProvider);
                }
            }
            return __jsonSerializerSettings;
        }
    }

    protected int GetRequestTimeout(Dictionary<string, object> parameters)
    {
        // Lookup order is the parameter dictionary, then the WebRequestTimeout configuration key,
        // then 60000. A dictionary value must be a boxed int, because unboxing any other numeric
        // type throws InvalidCastException.
        if (parameters != null && parameters.ContainsKey(ParameterKeys.WebRequestTimeout))
            return (int)parameters[ParameterKeys.WebRequestTimeout];
        if (_configuration[WebRequestTimeout] != null)
            return Convert.ToInt32(_configuration[WebRequestTimeout]);
        return 60000;
    }

    protected bool GetIncludeDirtyObjectsOnlyOption(Dictionary<string, object> parameters)
    {
        // A dictionary value must be a boxed bool; without the key, the result is true.
        if (parameters != null && parameters.ContainsKey(ParameterKeys.SDKSaveIncludeDirtyObjectsOnly))
            return (bool)parameters[ParameterKeys.SDKSaveIncludeDirtyObjectsOnly];
        return true;  //default to true
    }

    protected async Task<string> GetCsrfTokenAsync(HttpClient httpClient)
    {
        string csrfUrl = BaseUrl.TrimEnd('/').TrimEnd('\\') + "/dataset/api/goservices/csrf-token";
        var response = await httpClient.GetAsync(csrfUrl);
        if (response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var json = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
            // A response body without a csrfToken key throws KeyNotFoundException.
            return json["csrfToken"];
        }
        throw new Exception($"Failed to retrieve CSRF token. Status code: {response.StatusCode}");
    }
}
