/*
 * Serves Results.Extensions.Html from a minimal API endpoint on a loopback port and checks the
 * answer's media type, length and body.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using QuaraDor.Practices.LayerSupportClasses.Web;
using Xunit;

namespace QuaraDor.Practices.Tests.Core;

public class HtmlResultTests
{
    [Fact]
    public async Task MinimalApiEndpointAnswersHtml()
    {
        // ü and ß take two bytes each in UTF-8, so the Content-Length of 14 differs from the 12
        // characters. This shows the length is counted in encoded bytes.
        const string html = "<p>Grüße</p>";
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.MapGet("/page", () => Results.Extensions.Html(html));
        await app.StartAsync();

        using var client = new HttpClient();
        var response = await client.GetAsync(app.Urls.First() + "/page");

        Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(Encoding.UTF8.GetByteCount(html), response.Content.Headers.ContentLength);
        Assert.Equal(html, await response.Content.ReadAsStringAsync());
        await app.StopAsync();
    }
}
