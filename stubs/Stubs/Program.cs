// Starts the stand-ins of stubs/ on loopback: the Telegram Bot API (port 8081) and Platega (port 8082).
// Arguments: --telegram-port N --telegram-token TOKEN --platega-port N --platega-merchant ID --platega-secret SECRET;
// the defaults match Server/config.json.
using Stubs;

var options = args.Select((value, index) => (value, index)).Where(x => x.value.StartsWith("--"))
    .ToDictionary(x => x.value[2..], x => args.ElementAtOrDefault(x.index + 1));
string Option(string name, string fallback) => options.GetValueOrDefault(name) ?? fallback;

Stand.Start("Telegram Bot API", int.Parse(Option("telegram-port", "8081")),
    new TelegramBotApi(Option("telegram-token", "123456:local-test-token")).Map);
Stand.Start("Platega", int.Parse(Option("platega-port", "8082")),
    new Platega(Option("platega-merchant", "local-merchant"), Option("platega-secret", "local-secret")).Map).WaitForShutdown();
