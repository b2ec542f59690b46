// Stand-in for the launcher's CDN: serves one folder over HTTP, byte ranges included, through
// ASP.NET Core's static files. It is not the real CDN and does nothing else.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CdnStandIn;

public static class CdnServer
{
    private const string DefaultUrl = "http://localhost:8080";

    /// <summary>
    /// Usage: CdnStandIn &lt;folder to serve&gt;; serves it on http://localhost:8080 until stopped.
    /// </summary>
    public static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: dotnet run --project stubs/CdnStandIn -- <folder to serve>");
            Environment.Exit(2);
        }

        WebApplication app = Start(args[0], DefaultUrl);
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on {DefaultUrl}");
        app.WaitForShutdown();
    }

    /// <summary>
    /// Started by the tests too, on "http://127.0.0.1:0", so that each gets a free port; the bound
    /// address is then in app.Urls.
    /// </summary>
    public static WebApplication Start(string rootFolder, string url)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(rootFolder)),
            // CDN keys may end in any extension, such as an installer's .exe.
            ServeUnknownFileTypes = true
        });
        app.Start();
        return app;
    }
}
