// Stand-in for the control panel web API (IxroLinControlPanelURL), the central server
// (CentralServerURL, root page "Portal Login"), the data manager / aggregation servers (whose URLs
// GetSystemSettings hands out, pointing back here) and the fixed portal hosts portal.example,
// partner.portal.example and api.central.example: every action the scheduler calls, answered from
// what was sent and from the data folder.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace HttpStandIn;

static class ControlPanel
{
    static readonly string[] Controllers = { "action", "dataretriever", "datamigration" };

    static readonly Dictionary<string, Func<Request, Response>> Actions = new()
    {
        ["GetSystemSettings"] = GetSystemSettings,
        ["GetVCCredentials"] = _ => Response.Json(null, 200, Credentials().Select(c => new
        {
            ID = (int?)c["ID"] ?? 0, UserName = S(c["UserName"]), Password = S(c["Password"]),
            CompanyCode = S(c["CompanyCode"]), Timezone = S(c["Timezone"]),
        })),
        ["GetCompanyCodeBySerial"] = q => CompanyOf(q.Arg("serial")) is string company
            ? Response.Json(null, 200, company)
            : Response.Json(null, 404, "Serial " + q.Arg("serial") + " not found"),
        ["UploadCountingHourlyVCount"] = q => Counting(q, Parse(q.Text) as JsonArray),
        ["UploadCountingHourlyBrickstream"] = q => Counting(q, Parse(q.Text)?["data"] as JsonArray),
        ["CreateDatabaseJobLog"] = q => Stored(q, "job logs"),
        ["CreateAllServerExceptionLog"] = q => Stored(q, "exception logs"),
        ["SchedulerHeartBeat"] = q => string.IsNullOrEmpty(q.Arg("serverguid"))
            ? Vm(false, "SchedulerHeartBeat: no serverguid")
            : Vm(true, $"Heartbeat of {q.Arg("serverguid")} (version {q.Arg("version")}) received", q.Arg("serverguid")),
        ["GetCentralServerBackupFileList"] = q => Response.Json(null, 200, BackupFiles(q.Arg("sUID"))),
        ["UploadDBBackup"] = UploadDBBackup,
        ["PushClientBackupFileList"] = q => Parse(q.Text) is JsonArray ? Response.Json(null, 200, true) : Response.Json(null, 400, false),
        ["TriggerExport"] = q => Trigger(q, "TriggerExport"),
        ["TriggerImport"] = q => Trigger(q, "TriggerImport"),
        ["TriggerSendEmailReport"] = q => Trigger(q, "TriggerSendEmailReport"),
        ["TriggerElvitraExport"] = q => Trigger(q, "TriggerElvitraExport"),
        ["TriggerLannozoExport"] = q => Trigger(q, "TriggerLannozoExport"),
        ["TriggerThresholdAlert"] = TriggerThresholdAlert,
        ["firmwareAutomation"] = q => int.TryParse(q.Arg("upgradeCount"), out int count)
            ? Response.Of(null, 200, "text/plain; charset=utf-8", $"Firmware upgrade queued for {count} {q.Arg("counterCameraType")} counter(s), beta {q.Arg("isBetaRelease")}, server {q.Arg("serverAddress")}")
            : Response.Of(null, 400, "text/plain; charset=utf-8", "upgradeCount is not a number"),
        ["GenerateBillingSummaryData"] = q => DateTime.TryParseExact(q.Arg("specificMonth"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)
            ? Vm(true, $"Billing summary generated for {month:yyyy-MM}", month.ToString("yyyy-MM"))
            : Vm(false, "specificMonth is not a yyyy-MM-dd date", null, 400),
        ["AggregateMagicMirrorEventLog"] = q => Date(q.Arg("startDate")) is DateTime from && Date(q.Arg("endDate")) is DateTime to && from <= to
            ? Vm(true, $"Magic mirror events aggregated from {from:yyyy-MM-dd} to {to:yyyy-MM-dd}", (to - from).Days)
            : Vm(false, "startDate and endDate must be dates, start not after end"),
        ["CounterHealthCheckNotification"] = q => Done(q, "CounterHealthCheckNotification"),
        ["SyncProductDetails"] = q => Done(q, "SyncProductDetails"),
        ["PatchUserSiteGroupLink"] = q => Done(q, "PatchUserSiteGroupLink"),
        ["PatchUsageTypeToCounterUsageConfiguration"] = q => Done(q, "PatchUsageTypeToCounterUsageConfiguration"),
        ["PatchCompanyEmailOutpostServer"] = q => Done(q, "PatchCompanyEmailOutpostServer"),
        ["PatchDalvitorCountersFirstAllocation"] = q => Done(q, "PatchDalvitorCountersFirstAllocation"),
        ["PatchCounterAllocationHistoryData"] = q => Done(q, "PatchCounterAllocationHistoryData"),
        ["PatchCounterFirstAllocationAndWarrantyDate"] = q => Done(q, "PatchCounterFirstAllocationAndWarrantyDate"),
        // Data manager / aggregation server.
        ["PythonProcessing"] = PythonProcessing,
        ["ProcessBranchOccupancyPLCount"] = _ => Response.Json(null, 200, "Branch occupancy PLCount processed"),
        ["ProcessBranchStaffOccupancyPLCount"] = _ => Response.Json(null, 200, "Branch staff occupancy PLCount processed"),
        ["ProcessMetricHealthCheckData"] = q => new[] { "metricCode", "interval", "type" }.All(k => !string.IsNullOrEmpty(q.Arg(k)))
            ? Response.Json(null, 200, $"Health check of {q.Arg("metricCode")} per {q.Arg("interval")} for each {q.Arg("type")} processed")
            : Response.Json(null, 400, "metricCode, interval and type are needed"),
        ["SeedingMetricDefinition"] = _ => Response.Json(null, 200, "Metric definitions seeded"),
        ["MigrateVisitorCapacity"] = _ => Response.Json(null, 200, "Visitor capacity migrated"),
    };

    public static Response Handle(Request q)
    {
        var seg = q.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (seg.Length == 0)
            return Response.Of("_root", 200, "text/html; charset=utf-8",
                $"<!DOCTYPE html><html><head><title>Portal Login</title></head><body><h1>Portal Login</h1><p>RCCP stand-in at {q.Site}</p></body></html>");
        if (seg[0].Equals("files", StringComparison.OrdinalIgnoreCase))
        {
            string file = Path.Combine(Data.Dir, "files", Path.GetFileName(string.Join('/', seg.Skip(1))));
            return File.Exists(file)
                ? new Response { Action = "_files", ContentType = "application/octet-stream", Body = File.ReadAllBytes(file) }
                : Response.Of("_files", 404, "text/plain", "no such file");
        }
        if (seg[0].Equals("HouseCleaning", StringComparison.OrdinalIgnoreCase))
            return Named(Vm(true, "House cleaning " + string.Join('/', seg.Skip(1)) + " done", q.Query), "HouseCleaning");

        int i = seg[0].Equals("api", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        string name = seg.Length == i + 2 && Controllers.Contains(seg[i].ToLowerInvariant())
            ? Actions.Keys.FirstOrDefault(k => k.Equals(seg[i + 1], StringComparison.OrdinalIgnoreCase)) : null;
        if (name == null) return Named(Vm(false, "The stand-in has no action " + q.Path, null, 404), "_unknown");
        // An entry "Action" fails every call of the action, "Action?key=value" only the calls with
        // that argument, and a "site/" before either only the calls to that site.
        if (Data.Strings(Data.Load("settings.json")?["FailingActions"]).Select(f => f.Contains('/') ? f : q.Site + "/" + f)
            .Select(f => f.Split('/', '?', '='))
            .Any(f => f[0] == q.Site && f[1].Equals(name, StringComparison.OrdinalIgnoreCase) && (f.Length < 4 || q.Arg(f[2]) == f[3])))
            return Named(Vm(false, name + " is set to fail in settings.json", null, 500), name);
        return Named(Actions[name](q), name);
    }

    static Response Named(Response r, string action) { r.Action = action; return r; }

    static Response Vm(bool ok, string message, object extra = null, int status = 200) =>
        Response.Json(null, status, new { IsSuccessful = ok, ErrorMessage = message, ExtraInformation = extra, Date = DateTime.UtcNow, TimeTaken = 0 });

    static Response Done(Request q, string name) => Vm(true, name + " done", q.Query);

    static string S(JsonNode n) => n?.ToString();

    static JsonNode Parse(string text)
    {
        try { return JsonNode.Parse(text); } catch { return null; }
    }

    static DateTime? Date(string text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    static IEnumerable<JsonNode> Credentials() => (Data.Load("credentials.json") as JsonArray ?? new JsonArray()).Where(c => c != null);

    /// <summary>Serials are padded as PullVCountData pads them (to 12 with "a" and zeros) before comparing.</summary>
    static string Pad(string s) => s.Length >= 12 ? s : ("a" + s).PadLeft(12, '0');

    static string CompanyOf(string serial)
    {
        if (string.IsNullOrEmpty(serial)) return null;
        foreach (var company in Data.Load("companies.json") as JsonArray ?? new JsonArray())
            if (Data.Strings(company?["Serials"]).Any(s => Pad(s).Equals(Pad(serial), StringComparison.OrdinalIgnoreCase)))
                return S(company["CompanyCode"]);
        return null;
    }

    static Response GetSystemSettings(Request q)
    {
        string key = q.Arg("key") ?? "";
        var settings = Data.Load("settings.json");
        if (key.Equals("AggregationServer", StringComparison.OrdinalIgnoreCase))
        {
            // The right token is the last 5 characters of a known server GUID and the local date.
            string today = DateTime.Now.ToString("yyyyMMdd");
            if (!Data.Strings(settings?["ServerGuids"]).Any(g => g.Length >= 5 && string.Equals(q.Arg("token"), g[^5..] + today, StringComparison.OrdinalIgnoreCase)))
                return Response.Json(null, 403, new { Status = 403, Error = "Invalid token", Data = (string)null, Message = "Invalid token" });
        }
        var value = (settings?["SystemSettings"] as JsonObject)?.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        if (value == null)
            return Response.Json(null, 404, new { Status = 404, Error = "Unknown setting " + key, Data = (string)null, Message = "Not found" });
        object data = value is JsonValue v && v.TryGetValue(out string text)
            ? text.Replace("{ControlPanelURL}", Program.ControlPanelUrl).Replace("{CentralServerURL}", Program.CentralUrl)
            : value;
        return Response.Json(null, 200, new { Status = 200, Error = (string)null, Data = data, Message = "OK" });
    }

    static Response Counting(Request q, JsonArray hours)
    {
        string serial = q.Arg("serial");
        if (CompanyOf(serial) is not string company) return Vm(false, "Unknown serial " + serial, null, 404);
        if (hours == null) return Vm(false, "The body holds no hourly values", null, 400);
        return Vm(true, $"{hours.Count} hourly value(s) stored for {serial} of {company}", hours.Count);
    }

    static Response Stored(Request q, string what) => Parse(q.Text) is JsonArray list
        ? Vm(true, $"{list.Count} {what} stored", list.Count)
        : Vm(false, "The body is not a list of " + what, null, 400);

    static string Md5(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

    static string BackupDir(string server) => Path.Combine(Recorder.Dir, "backups", Recorder.Safe(server));

    static IEnumerable<object> BackupFiles(string server)
    {
        var dir = new DirectoryInfo(BackupDir(server));
        return dir.Exists
            ? dir.GetFiles().OrderBy(f => f.Name).Select(f => new { backupFileName = f.Name, backupDir = (string)null, md5 = Md5(File.ReadAllBytes(f.FullName)), markedDeleteFile = false })
            : Enumerable.Empty<object>();
    }

    /// <summary>WebClient.UploadFile sends the file as the one part of a multipart/form-data body.</summary>
    static Response UploadDBBackup(Request q)
    {
        byte[] file = q.Body;
        string contentType = q.Header("Content-Type"), fileName = q.Arg("fileName");
        int b = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (b >= 0)
        {
            var boundary = Encoding.ASCII.GetBytes("--" + contentType[(b + 9)..].Split(';')[0].Trim('"', ' '));
            var body = q.Body.AsSpan();
            int start = body.IndexOf(boundary), headEnd = start < 0 ? -1 : body[start..].IndexOf("\r\n\r\n"u8);
            int end = headEnd < 0 ? -1 : body[(start + headEnd + 4)..].IndexOf([.. "\r\n"u8, .. boundary]);
            if (end < 0) return Vm(false, "The multipart body holds no file", null, 400);
            file = body.Slice(start + headEnd + 4, end).ToArray();
            if (string.IsNullOrEmpty(fileName))
                fileName = System.Text.RegularExpressions.Regex.Match(Encoding.UTF8.GetString(body.Slice(start, headEnd)), "filename=\"([^\"]*)\"").Groups[1].Value;
        }
        fileName = Path.GetFileName(fileName ?? "");
        if (string.IsNullOrEmpty(q.Arg("sID")) || fileName.Length == 0) return Vm(false, "sID and fileName are needed", null, 400);
        string md5 = Md5(file);
        if (!string.IsNullOrEmpty(q.Arg("md5")) && !q.Arg("md5").Equals(md5, StringComparison.OrdinalIgnoreCase))
            return Vm(false, $"md5 {q.Arg("md5")} does not match the file ({md5})", null, 400);
        string dir = BackupDir(q.Arg("sID"));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, fileName), file);
        var r = Vm(true, $"{fileName} stored for {q.Arg("companyCode")}", md5);
        r.KeepBody = $"({q.Body.Length} bytes; file {fileName}, {file.Length} bytes, md5 {md5}, kept in backups/{Recorder.Safe(q.Arg("sID"))}/)";
        return r;
    }

    /// <summary>The job of that action with the id given ("default" when none is given), from triggers.json.</summary>
    static JsonNode Job(Request q, string action, out string id)
    {
        id = q.Arg("id") ?? "default";
        return (Data.Load("triggers.json")?[action] as JsonObject)?[id];
    }

    static Response Trigger(Request q, string action) => Job(q, action, out string id) is JsonNode job
        ? Vm(true, $"{action} {id} ({S(job["Name"])}) done", S(job["Name"]))
        : Vm(false, $"{action}: no job with id {id}");

    /// <summary>The new value is previousVal plus the job's Step; an alert is raised when it first reaches Threshold.</summary>
    static Response TriggerThresholdAlert(Request q)
    {
        if (Job(q, "TriggerThresholdAlert", out string id) is not JsonNode job) return Vm(false, "TriggerThresholdAlert: no job with id " + id);
        if (!int.TryParse(q.Arg("previousVal") ?? "0", out int previous)) return Vm(false, "previousVal is not a number", null, 400);
        int step = (int?)job["Step"] ?? 1, value = previous + step;
        int? threshold = (int?)job["Threshold"];
        bool alert = threshold is int t && previous < t && value >= t;
        return Vm(true, alert ? $"Alert raised: {value} reached the threshold {threshold}" : $"No alert: {value} (threshold {threshold})", value);
    }

    /// <summary>
    /// The occupancy curve of a branch, processed: sorted by timestamp, and a count never below zero
    /// (the people counted in cannot be fewer than none).
    /// </summary>
    static Response PythonProcessing(Request q)
    {
        if (!long.TryParse(q.Arg("branchId"), out _) || Parse(q.Text) is not JsonArray points)
            return Response.Json(null, 400, "branchId and a list of {Timestamp, Occupancy} are needed");
        return Response.Json(null, 200, points.Where(p => p != null)
            .Select(p => new { Timestamp = (long)p["Timestamp"], Occupancy = Math.Max(0, (int)p["Occupancy"]) })
            .OrderBy(p => p.Timestamp));
    }
}
