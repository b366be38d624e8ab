/*
 * Checks the disk and Azure blob storage providers through URLs under the project's base URL.
 * AddStorage registers both providers under one interface, and Storage picks the one whose class
 * name matches the StorageProvider setting. Outside a request, OutsideRequest creates a scope and
 * sets its thread context's base URL and web root; the last test instead hosts an application so a
 * real request supplies them. Write and Read go through GetFileStream with Create and Open, and
 * the results are compared with the file on disk or the blob read directly.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;
using QuaraDor.Practices.LayerSupportClasses.Features.Threading;
using QuaraDor.Practices.LayerSupportClasses.ServiceLayer;
using Xunit;

namespace QuaraDor.Practices.Tests.Storage;

// Azure blob storage is Azurite here: test.sh starts it on 127.0.0.1:10000 (UseDevelopmentStorage=true).
public class StorageTests : IDisposable
{
    /// <summary>
    /// As the assertions show, the part of a URL after this base maps below the storage root. For
    /// example, .../shop/files/2024/note.txt becomes files/2024/note.txt.
    /// </summary>
    private const string BaseUrl = "https://apps.example.org/shop";
    private readonly string _dir = Directory.CreateTempSubdirectory("storage").FullName;
    /// <summary>
    /// Each test instance gets its own container. The N format gives 32 lowercase hex digits, so
    /// "c" plus those makes a valid 33-character Azure container name that starts with a letter.
    /// </summary>
    private readonly string _container = "c" + Guid.NewGuid().ToString("N");

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("store")]
    [InlineData("")]
    public async Task FileOnDiskIsWrittenReadAndDeletedThroughAProjectUrl(string containerFolder)
    {
        // An empty folder setting exercises the fallback: files then go below the web root set in
        // OutsideRequest, as the root computed below reflects.
        var containerPath = containerFolder == "" ? "" : Path.Combine(_dir, containerFolder);
        using var scope = OutsideRequest(Settings("FileSystemStorageProvider", containerPath));
        var storage = scope.ServiceProvider.Storage();
        // The query string plays no part in the path; the file lands at files/2024/note.txt with
        // no trace of download=1.
        var url = BaseUrl + "/files/2024/note.txt?download=1";

        await Write(storage, url, "hello");

        var root = containerPath == "" ? Path.Combine(_dir, "wwwroot") : containerPath;
        var onDisk = Path.Combine(root, "files", "2024", "note.txt");
        Assert.Equal("hello", File.ReadAllText(onDisk));
        await using (var read = await storage.GetFileStream(url, FileMode.Open))
            Assert.False(read.CanWrite);
        Assert.Equal("hello", await Read(storage, url));
        await storage.DeleteFile(url, false);
        Assert.False(File.Exists(onDisk));
        // BaseURL keeps only the scheme and host of the thread context's base URL, dropping /shop.
        Assert.Equal("https://apps.example.org", ((ServicePath)scope.ServiceProvider.GetRequiredService<IServicePath>()).BaseURL());
    }

    [Fact]
    public async Task PathThatIsNoProjectUrlIsUsedAsItIs()
    {
        using var scope = OutsideRequest(Settings("FileSystemStorageProvider", Path.Combine(_dir, "store")));
        // This path lies outside the base URL, so it is written exactly as given rather than into
        // the configured store folder.
        var path = Path.Combine(_dir, "plain", "note.txt");

        await Write(scope.ServiceProvider.Storage(), path, "hello");

        Assert.Equal("hello", File.ReadAllText(path));
    }

    [Theory]
    [InlineData("FileSystemStorageProvider", FileMode.Append)]
    [InlineData("AzureStorageProvider", FileMode.OpenOrCreate)]
    public async Task OtherFileModesAreRefused(string provider, FileMode mode)
    {
        using var scope = OutsideRequest(Settings(provider, Path.Combine(_dir, "store")));

        // Append on disk and OpenOrCreate on Azure are each refused with the same
        // ApplicationException message.
        var ex = await Assert.ThrowsAsync<ApplicationException>(
            () => scope.ServiceProvider.Storage().GetFileStream($"{BaseUrl}/{_container}/note.txt", mode));

        Assert.Equal("Unsupported File Mode", ex.Message);
    }

    [Theory]
    [InlineData(BaseUrl + "/")]
    [InlineData("")] // a path relative to the project
    public async Task BlobIsWrittenReadAndDeletedThroughAProjectUrl(string projectUrl)
    {
        using var scope = OutsideRequest(Settings("AzureStorageProvider"));
        var storage = scope.ServiceProvider.Storage();
        // After the optional base URL, the first segment names the container and the rest the
        // blob. So an empty projectUrl gives "cXXX/2024/note.txt", which Blob("2024/note.txt")
        // below reads in that container.
        var url = $"{projectUrl}{_container}/2024/note.txt";

        await Write(storage, url, "hello");

        var blob = Blob("2024/note.txt");
        Assert.Equal("hello", await blob.DownloadTextAsync());
        Assert.Equal("hello", await Read(storage, url));

        // Once a snapshot exists, a plain delete fails with 409 Conflict, while passing true
        // removes the blob and lets the existence check pass.
        await blob.SnapshotAsync();
        var kept = await Assert.ThrowsAsync<StorageException>(() => storage.DeleteFile(url, false));
        Assert.Equal(409, kept.RequestInformation.HttpStatusCode);
        await storage.DeleteFile(url, true);
        Assert.False(await blob.ExistsAsync());
        // Opening a deleted blob surfaces Azure's 404 as a StorageException.
        var missing = await Assert.ThrowsAsync<StorageException>(() => storage.GetFileStream(url, FileMode.Open));
        Assert.Equal(404, missing.RequestInformation.HttpStatusCode);
    }

    [Theory]
    [InlineData("FileSystemStorageProvider")]
    [InlineData("AzureStorageProvider")]
    public async Task InsideARequestTheRequestGivesBaseUrlAndWebRoot(string provider)
    {
        var webRoot = Directory.CreateDirectory(Path.Combine(_dir, "wwwroot")).FullName;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { WebRootPath = webRoot });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Configuration.AddInMemoryCollection(Settings(provider));
        builder.Services.AddStorage();
        await using var app = builder.Build();
        // UsePathBase moves /shop from Path to PathBase, so the route sees only
        // /{container}/{name}, and PathBase puts the project prefix back into fileUrl.
        app.UsePathBase("/shop");
        app.UseRouting();
        // The file's URL is made from the request as EntityApiController makes it.
        app.MapPut("/{container}/{**name}", async (HttpContext context, string container, string name) =>
        {
            var uri = new Uri(context.Request.GetEncodedUrl());
            var fileUrl = $"{uri.Scheme}://{uri.Authority}{context.Request.PathBase}/{container}/{name}";
            var storage = context.RequestServices.Storage();
            await Write(storage, fileUrl, await new StreamReader(context.Request.Body).ReadToEndAsync());
            return Results.Text(await Read(storage, fileUrl));
        });
        await app.StartAsync();

        using var client = new HttpClient();
        var response = await client.PutAsync($"{app.Urls.First()}/shop/{_container}/2024/note.txt", new StringContent("hello"));

        Assert.Equal("hello", await response.Content.ReadAsStringAsync());
        // Without a container path setting, the file-system provider writes below the web root
        // given in WebApplicationOptions.
        if (provider == "AzureStorageProvider")
            Assert.Equal("hello", await Blob("2024/note.txt").DownloadTextAsync());
        else
            Assert.Equal("hello", File.ReadAllText(Path.Combine(webRoot, _container, "2024", "note.txt")));
        await app.StopAsync();
    }

    /// <summary>
    /// An empty containerPath is the default, and it sends file-system writes below the web root.
    /// </summary>
    private static Dictionary<string, string> Settings(string provider, string containerPath = "") => new()
    {
        ["StorageProvider"] = provider,
        ["StorageConnectionString"] = "UseDevelopmentStorage=true",
        ["StorageContainerFilePath"] = containerPath,
    };

    // A caller outside any request sets the base URL and web root on its scope's ThreadContext.
    private IServiceScope OutsideRequest(Dictionary<string, string> settings)
    {
        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build())
            .AddStorage()
            .BuildServiceProvider();
        var scope = services.CreateScope();
        var threadContext = scope.ServiceProvider.GetRequiredService<IThreadContext>();
        // Both values live on the scoped IThreadContext, so they apply only to services resolved
        // from this scope.
        threadContext.BaseUrl = BaseUrl;
        // The file-system provider falls back to this wwwroot folder in the temporary directory
        // when no container path is set.
        threadContext.WebRootPath = Path.Combine(_dir, "wwwroot");
        return scope;
    }

    private CloudBlockBlob Blob(string name) =>
        CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(_container).GetBlockBlobReference(name);

    private static async Task Write(IStorageProvider storage, string url, string text)
    {
        // The stream is disposed when this method returns, before any test reads the data back.
        await using var stream = await storage.GetFileStream(url, FileMode.Create);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
    }

    private static async Task<string> Read(IStorageProvider storage, string url)
    {
        using var reader = new StreamReader(await storage.GetFileStream(url, FileMode.Open));
        return await reader.ReadToEndAsync();
    }
}

// The storage services wired as an application wires them.
internal static class StorageServices
{
    public static IServiceCollection AddStorage(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        // Scoped lifetimes give each scope its own thread context, which OutsideRequest relies on.
        services.AddScoped<IThreadContext, ThreadContext>();
        services.AddScoped<IServicePath, ServicePath>();
        // Both providers are registered under one interface, so GetServices returns both and
        // Storage picks one by class name.
        services.AddScoped<IStorageProvider, FileSystemStorageProvider>();
        services.AddScoped<IStorageProvider, AzureStorageProvider>();
        return services;
    }

    // The provider named by the setting StorageProvider, picked as EntityApiController picks it.
    public static IStorageProvider Storage(this IServiceProvider services) =>
        services.GetServices<IStorageProvider>()
            .Single(s => s.GetType().Name == services.GetRequiredService<IConfiguration>()["StorageProvider"]);
}
