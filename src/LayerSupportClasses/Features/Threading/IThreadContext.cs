namespace QuaraDor.Practices.LayerSupportClasses.Features.Threading
{
    /// <summary>
    /// What the current request, or a caller outside any request, tells the library about its context.
    /// </summary>
    public interface IThreadContext
    {
        Microsoft.AspNetCore.Http.HttpContext HttpContext { get; }
        string DbKey { get; set; }
        object Session { set; }
        string BaseUrl { get; set; }
        string WebRootPath { get; set; }
        string UserToken { get; set; }
        string ApplicationToken { get; set; }
    }
}
