/*
 * Writes a string as a text/html response, with Content-Length set to its UTF-8 byte count, which
 * matches the UTF-8 encoding WriteAsync uses by default.
 */
using Microsoft.AspNetCore.Http;
using System.Text;
using System.Threading.Tasks;

namespace QuaraDor.Practices.LayerSupportClasses.Web;

internal class HtmlResult : IResult
{
    private readonly string _html;
    public HtmlResult(string html)
    {
        _html = html;
    }

    public Task ExecuteAsync(HttpContext httpContext)
    {
        httpContext.Response.ContentType = "text/html";
        httpContext.Response.ContentLength = Encoding.UTF8.GetByteCount(_html);
        return httpContext.Response.WriteAsync(_html);
    }
}
