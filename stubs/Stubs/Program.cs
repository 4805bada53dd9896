// Starts the stand-ins of stubs/ on loopback: the Telegram Bot API stand-in (default port 8081).
// Arguments: --telegram-port N --telegram-token TOKEN (the token must match telegram_bot_token in 003_server/config.json).
using Stubs;

var options = args.Select((value, index) => (value, index)).Where(x => x.value.StartsWith("--"))
    .ToDictionary(x => x.value[2..], x => args.ElementAtOrDefault(x.index + 1));
Stand.Start(int.Parse(options.GetValueOrDefault("telegram-port") ?? "8081"),
    options.GetValueOrDefault("telegram-token") ?? "123456:local-test-token").WaitForShutdown();
