using Microsoft.Extensions.Configuration;

namespace QuaraDor.Practices.Settings
{
    public interface ISettingsProvider
    {
        object this[string key] { get; }
    }

    /// <summary>
    /// The library's settings provider: reads the application's configuration (a key such as "RootNamespace" or "Section:Key").
    /// </summary>
    public class SettingsProvider : ISettingsProvider
    {
        private readonly IConfiguration _configuration;

        public SettingsProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the configuration string, or null when the key is absent. Nested keys use ':' as
        /// in "Section:Key".
        /// </summary>
        public object this[string key] => _configuration[key];
    }
}
