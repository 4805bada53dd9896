// Hosts each stand-in of stubs/ in a web server of its own on loopback.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs;

public static class Stand
{
    public static WebApplication Start(string name, int port, Action<WebApplication> map)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        WebApplication app = builder.Build();
        map(app);
        app.Start();
        Console.WriteLine($"{name} stand-in on http://127.0.0.1:{port}");
        return app;
    }
}
