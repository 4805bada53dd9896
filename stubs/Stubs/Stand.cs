// Hosts the stand-ins of stubs/ in one loopback web server each.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs;

public static class Stand
{
    public static WebApplication Start(int telegramPort, string telegramToken)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{telegramPort}");
        WebApplication app = builder.Build();
        new TelegramBotApi(telegramToken).Map(app);
        app.Start();
        Console.WriteLine($"Telegram Bot API stand-in on http://127.0.0.1:{telegramPort}");
        return app;
    }
}
