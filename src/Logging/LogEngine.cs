using NLog;

namespace QuaraDor.Practices.Logging
{
    public interface ILogEngine
    {
        Task LogErrorAsync(string message, string details, string source);
    }

    /// <summary>
    /// The library's log engine: writes through NLog, under the logger named by the source.
    /// </summary>
    public class LogEngine : ILogEngine
    {
        public Task LogErrorAsync(string message, string details, string source)
        {
            // A null or empty source falls back to the "LogEngine" logger; message and details go
            // on separate lines.
            LogManager.GetLogger(string.IsNullOrEmpty(source) ? nameof(LogEngine) : source).Error("{0}\n{1}", message, details);
            return Task.CompletedTask;
        }
    }
}
