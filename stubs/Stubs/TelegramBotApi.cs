// Stand-in for the Telegram Bot API, which these machines cannot reach. A small HTTP server on loopback that answers, for
// one bot token, the calls the bot makes (getMe, getUpdates with long polling, sendMessage, editMessageText,
// answerCallbackQuery, sendDocument) and keeps each chat: the bot's messages with their buttons, callback answers and
// documents. The person testing acts as Telegram users through /test/send, /test/press and /test/chat.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs;

/// <summary>
/// Keeps all state behind one lock and wakes waiters through a task that is replaced after each
/// change. Test calls queue user updates, and getUpdates long-polls for them and records its offset
/// as confirmed. Push returns only once that offset passes the queued update, so each test call
/// sees the chat as it stands after the bot handled the update. Bot messages, callback answers and
/// pending callback ids are held in memory, keyed by chat id.
/// </summary>
public class TelegramBotApi
{
    private const long BotId = 777000;
    private readonly string _token;
    private readonly object _sync = new();
    private readonly List<JsonObject> _updates = new();
    private readonly Dictionary<long, List<JsonObject>> _chats = new();
    private readonly Dictionary<long, List<JsonObject>> _answers = new();
    private readonly Dictionary<string, long> _callbackChats = new();
    private long _nextUpdateId = 1, _nextMessageId = 1, _confirmedOffset;
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TelegramBotApi(string token)
    {
        _token = token;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/bot{token}/{method}", async (string token, string method, HttpRequest request) =>
        {
            if (token != _token)
                return Results.Json(new { ok = false, error_code = 401, description = "Unauthorized" }, statusCode: 401);
            JsonObject args = await ReadArgs(request);
            return method switch
            {
                "getMe" => Ok(User(BotId, "StubBot", true)),
                "getUpdates" => Ok(await GetUpdates(args)),
                "sendMessage" => Ok(AddBotMessage(args)),
                "sendDocument" => Ok(AddBotMessage(args)),
                "editMessageText" => EditMessage(args),
                "answerCallbackQuery" => AnswerCallback(args)
                    ? Ok(true)
                    : Results.Json(new { ok = false, error_code = 400, description = "Bad Request: query is too old and response timeout expired or query ID is invalid" }, statusCode: 400),
                _ => Results.Json(new { ok = false, error_code = 404, description = "Not Found: method not found" }, statusCode: 404)
            };
        });
        app.MapPost("/test/send", (long user, string? username, string text) => Push(user, u => u["message"] = new JsonObject
        {
            ["message_id"] = NextMessageId(), ["date"] = Now(), ["from"] = User(user, username, false),
            ["chat"] = Chat(user), ["text"] = text
        }));
        app.MapPost("/test/press", async (long user, string? username, string data, long? message_id) =>
        {
            JsonObject? message = FindButtonMessage(user, data, message_id);
            if (message == null) return Results.NotFound(new { error = "no such message in this chat, or none with a button of that callback data" });
            return await Push(user, u =>
            {
                string id = "cb" + u["update_id"];
                lock (_sync) _callbackChats[id] = user;
                u["callback_query"] = new JsonObject
                {
                    ["id"] = id, ["from"] = User(user, username, false), ["chat_instance"] = user.ToString(),
                    ["message"] = message.DeepClone(), ["data"] = data
                };
            }, message["message_id"]!.GetValue<long>());
        });
        app.MapGet("/test/chat", (long chat) => Results.Json(ChatState(chat)));
    }

    /// <summary>Queues a user's update, waits until the bot has handled it, and answers with the user's chat (and the pressed message's id).</summary>
    private async Task<IResult> Push(long user, Action<JsonObject> fill, long? pressedMessageId = null)
    {
        long updateId;
        lock (_sync)
        {
            updateId = _nextUpdateId++;
            var update = new JsonObject { ["update_id"] = updateId };
            fill(update);
            _updates.Add(update);
            SignalLocked();
        }

        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            Task changed;
            lock (_sync)
            {
                if (_confirmedOffset > updateId) break;
                changed = _changed.Task;
            }
            if (DateTime.UtcNow > deadline) return Results.Json(new { error = "the bot did not take the update in time" }, statusCode: 504);
            await Task.WhenAny(changed, Task.Delay(200));
        }
        JsonObject state = ChatState(user);
        state["pressed_message_id"] = pressedMessageId;
        return Results.Json(state);
    }

    private async Task<JsonArray> GetUpdates(JsonObject args)
    {
        // The limit and allowed_updates arguments are ignored here, so every pending update comes
        // back in one batch, unlike Telegram, which returns at most limit updates (100 by
        // default).
        long offset = args["offset"]?.GetValue<long>() ?? 0;
        int timeout = Math.Min(args["timeout"]?.GetValue<int>() ?? 0, 25);
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        while (true)
        {
            Task changed;
            lock (_sync)
            {
                if (offset > _confirmedOffset)
                {
                    _confirmedOffset = offset;
                    SignalLocked();
                }
                _updates.RemoveAll(u => u["update_id"]!.GetValue<long>() < offset);
                if (_updates.Count > 0 || DateTime.UtcNow >= deadline)
                    return new JsonArray(_updates.Select(u => (JsonNode)u.DeepClone()).ToArray());
                changed = _changed.Task;
            }
            await Task.WhenAny(changed, Task.Delay(deadline - DateTime.UtcNow));
        }
    }

    private JsonObject AddBotMessage(JsonObject args)
    {
        long chat = ChatId(args);
        var message = new JsonObject
        {
            ["message_id"] = NextMessageId(), ["date"] = Now(), ["from"] = User(BotId, "StubBot", true), ["chat"] = Chat(chat)
        };
        // parse_mode is ignored here, so the text is stored exactly as sent, markup included,
        // whereas Telegram strips the markup and returns entities instead.
        if (args["text"] != null) message["text"] = args["text"]!.DeepClone();
        if (args["caption"] != null) message["caption"] = args["caption"]!.DeepClone();
        if (args["document"] != null) message["document"] = new JsonObject { ["file_id"] = "doc" + message["message_id"], ["file_unique_id"] = "u" + message["message_id"], ["file_name"] = args["document"]!.DeepClone() };
        if (args["reply_markup"] != null) message["reply_markup"] = args["reply_markup"]!.DeepClone();
        lock (_sync)
        {
            Messages(chat).Add(message);
            SignalLocked();
        }
        return message;
    }

    private IResult EditMessage(JsonObject args)
    {
        long chat = ChatId(args);
        long messageId = args["message_id"]!.GetValue<long>();
        lock (_sync)
        {
            JsonObject? message = Messages(chat).FirstOrDefault(m => m["message_id"]!.GetValue<long>() == messageId);
            if (message == null)
                return Results.Json(new { ok = false, error_code = 400, description = "Bad Request: message to edit not found" }, statusCode: 400);
            string? markup = args["reply_markup"]?.ToJsonString();
            if (message["text"]?.GetValue<string>() == args["text"]?.GetValue<string>() && message["reply_markup"]?.ToJsonString() == markup)
                return Results.Json(new { ok = false, error_code = 400, description = "Bad Request: message is not modified" }, statusCode: 400);
            message["text"] = args["text"]?.DeepClone();
            message["reply_markup"] = args["reply_markup"]?.DeepClone();
            message["edit_date"] = Now();
            SignalLocked();
            return Ok(message.DeepClone());
        }
    }

    private bool AnswerCallback(JsonObject args)
    {
        // Callback queries never expire in this stub, whereas Telegram refuses an answer once the
        // query is too old.
        string id = args["callback_query_id"]!.GetValue<string>();
        lock (_sync)
        {
            // A callback query is answered once; Telegram refuses a second answer.
            if (!_callbackChats.Remove(id, out long chat)) return false;
            if (!_answers.TryGetValue(chat, out var answers)) _answers[chat] = answers = new();
            answers.Add(new JsonObject { ["callback_query_id"] = id, ["text"] = args["text"]?.DeepClone(), ["show_alert"] = args["show_alert"]?.DeepClone() ?? false });
            SignalLocked();
        }
        return true;
    }

    private JsonObject? FindButtonMessage(long chat, string data, long? messageId)
    {
        lock (_sync)
        {
            return Messages(chat)
                .LastOrDefault(m => messageId != null ? m["message_id"]!.GetValue<long>() == messageId :
                    m["reply_markup"]?["inline_keyboard"] is JsonArray rows &&
                    rows.SelectMany(r => r!.AsArray()).Any(b => b?["callback_data"]?.GetValue<string>() == data));
        }
    }

    private JsonObject ChatState(long chat)
    {
        lock (_sync)
        {
            return new JsonObject
            {
                ["messages"] = new JsonArray(Messages(chat).Select(m => (JsonNode)m.DeepClone()).ToArray()),
                ["answers"] = new JsonArray((_answers.TryGetValue(chat, out var a) ? a : new()).Select(x => (JsonNode)x.DeepClone()).ToArray())
            };
        }
    }

    private static async Task<JsonObject> ReadArgs(HttpRequest request)
    {
        var args = new JsonObject();
        if (request.HasFormContentType)
        {
            IFormCollection form = await request.ReadFormAsync();
            foreach (IFormFile file in form.Files)
                args[file.Name] = file.FileName;
            foreach (var field in form)
            {
                string value = field.Value.ToString();
                args[field.Key] = value.StartsWith("attach://") ? form.Files[value["attach://".Length..]]?.FileName : TryParse(value);
            }
        }
        else if (request.ContentLength > 0 || request.ContentType?.Contains("json") == true)
        {
            JsonNode? body = await JsonNode.ParseAsync(request.Body);
            if (body is JsonObject obj) args = obj;
        }
        foreach (var query in request.Query) args[query.Key] = TryParse(query.Value.ToString());
        return args;
    }

    private static JsonNode? TryParse(string value)
    {
        try { return JsonNode.Parse(value); } catch (JsonException) { return value; }
    }

    private List<JsonObject> Messages(long chat)
    {
        if (!_chats.TryGetValue(chat, out var list)) _chats[chat] = list = new();
        return list;
    }

    private void SignalLocked()
    {
        _changed.TrySetResult();
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private long NextMessageId() => Interlocked.Increment(ref _nextMessageId);
    private static long ChatId(JsonObject args) => long.Parse(args["chat_id"]!.ToString());
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static IResult Ok(object? result) => Results.Json(new { ok = true, result });
    private static JsonObject Chat(long id) => new() { ["id"] = id, ["type"] = "private" };

    private static JsonObject User(long id, string? username, bool isBot)
    {
        var user = new JsonObject { ["id"] = id, ["is_bot"] = isBot, ["first_name"] = username ?? "User" + id };
        if (username != null) user["username"] = username;
        return user;
    }
}
