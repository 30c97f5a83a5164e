// Stand-in for the V-Count cloud API (https://cloud.v-count.com/api/v4/vcountapi, reached through the
// stand-in proxy), as PullVCountData calls it: a GET that only has to answer, and a form POST
// (username, password, start_date, finish_date) that gives every hour of the days asked for each
// store of a known account (credentials.json), or the body "401" for a wrong user or password.
using System.Globalization;
using System.Text.Json.Nodes;

namespace HttpStandIn;

static class VCount
{
    public static Response Handle(Request q)
    {
        if (!q.Path.Equals("/api/v4/vcountapi", StringComparison.OrdinalIgnoreCase))
            return Response.Of("_unknown", 404, "text/plain", "Not Found");
        if (q.Method != "POST")
            return Response.Of("vcountapi", 200, "text/plain", "V-Count API v4 (stand-in)");

        var form = Request.ParsePairs(q.Text);
        string Field(string k) => form.TryGetValue(k, out var v) ? v : null;
        var account = (Data.Load("credentials.json") as JsonArray ?? new JsonArray())
            .FirstOrDefault(c => c?["UserName"]?.ToString() == Field("username") && (c?["VCountPassword"] ?? c?["Password"])?.ToString() == Field("password"));
        if (account == null || Field("username") == null) return Response.Of("vcountapi", 200, "text/plain", "401");

        if (!DateTime.TryParseExact(Field("start_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first) ||
            !DateTime.TryParseExact(Field("finish_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var last) ||
            last < first || (last - first).TotalDays > 31)
            return Response.Of("vcountapi", 400, "text/plain", "start_date and finish_date must be yyyy-MM-dd, at most 31 days apart");

        var hours = new List<object>();
        for (var day = first; day <= last; day = day.AddDays(1))
            for (int hour = 0; hour < 24; hour++)
                foreach (var store in (account["Stores"] as JsonArray ?? new JsonArray()).Select(s => (int)s))
                {
                    // Counts derived from the store serial, the day and the hour, so a run can check them.
                    int countIn = (int)((store * 31L + day.DayOfYear * 7 + hour * 13) % 50) + 1;
                    hours.Add(new { Store = store, TimeFormatted = day.AddHours(hour).ToString("yyyy-MM-dd HH:mm:ss"), In = countIn, Out = Math.Max(0, countIn - hour % 3) });
                }
        return Response.Json("vcountapi", 200, hours);
    }
}
