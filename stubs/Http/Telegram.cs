// Stand-in for Telegram's bot API (https://api.telegram.org, reached through the stand-in proxy):
// /bot<token>/sendMessage as Telegram.Bot 22 calls it (a JSON body; form bodies and query strings are
// read too), for a bot token listed in telegram.json; each accepted message is kept under telegram/.
using System.Text.Json.Nodes;

namespace HttpStandIn;

static class Telegram
{
    static int lastMessageId;

    static Response Error(int code, string description) =>
        Response.Json("sendMessage", code, new { ok = false, error_code = code, description });

    public static Response Handle(Request q)
    {
        var seg = q.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (seg.Length != 2 || !seg[0].StartsWith("bot")) return Response.Json("_unknown", 404, new { ok = false, error_code = 404, description = "Not Found" });
        string token = seg[0][3..];
        var data = Data.Load("telegram.json");
        if (!Data.Strings(data?["BotTokens"]).Contains(token)) return Named(Error(401, "Unauthorized"), seg[1]);
        // Only sendMessage is served; other Telegram methods get 404.
        if (!seg[1].Equals("sendMessage", StringComparison.OrdinalIgnoreCase)) return Named(Error(404, "Not Found: method not found"), seg[1]);

        var args = new Dictionary<string, string>(q.Args, StringComparer.OrdinalIgnoreCase);
        if (q.Header("Content-Type").Contains("json"))
            foreach (var (k, v) in JsonNode.Parse(q.Text) as JsonObject ?? new JsonObject()) args[k] = v?.ToString();
        else if (q.Header("Content-Type").Contains("urlencoded"))
            foreach (var (k, v) in Request.ParsePairs(q.Text)) args[k] = v;
        string chat = args.GetValueOrDefault("chat_id"), text = args.GetValueOrDefault("text");
        if (string.IsNullOrEmpty(chat)) return Error(400, "Bad Request: chat_id is empty");
        if (string.IsNullOrEmpty(text)) return Error(400, "Bad Request: message text is empty");
        var chats = Data.Strings(data?["ChatIds"]).ToList();
        if (chats.Count > 0 && !chats.Contains(chat)) return Error(400, "Bad Request: chat not found");

        bool numeric = long.TryParse(chat, out long chatId);
        // Telegram gives a @username chat its channel's real id; here a negative id is made from
        // the name's characters.
        if (!numeric) chatId = -1000000000000 - chat.Aggregate(0L, (h, c) => (h * 31 + c) % 1000000);
        int messageId = Interlocked.Increment(ref lastMessageId);
        long date = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long.TryParse(token.Split(':')[0], out long botId);
        Recorder.Save("telegram", new { Token = token, ChatId = chat, MessageId = messageId, Text = text, Date = date });
        object chatObject = numeric
            ? new { id = chatId, type = chatId > 0 ? "private" : "group" }
            : new { id = chatId, type = "channel", username = chat.TrimStart('@') };
        return Response.Json("sendMessage", 200, new
        {
            ok = true,
            result = new
            {
                message_id = messageId,
                from = new { id = botId, is_bot = true, first_name = "RCCP stand-in bot", username = "rccp_standin_bot" },
                date, chat = chatObject, text,
            },
        });
    }

    static Response Named(Response r, string action) { r.Action = action; return r; }
}
