using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrivateWritingAssistant;

internal static partial class ErrorReport
{
    /// <summary>
    /// Guards Lines, Events, Early, runtimeDown and the read-modify-write of the sent file, which
    /// all change from several threads.
    /// </summary>
    static readonly object Gate = new();

    // Reset whenever a line is actually written: the point of counting repeats is that someone who sees the next line
    // needs to know how stale the count is, and it is only stale during a silent spell.
    static readonly Dictionary<string, (DateTime At, int Count)> Lines = new();

    // Deliberately longer than the line window.
    static readonly Dictionary<string, DateTime> Events = new();

    /// <summary>
    /// Messages held while the runtime is not ready. Flush or RuntimeDown drains them.
    /// </summary>
    static readonly List<JsonObject> Early = [];

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static readonly string SentPath = System.IO.Path.Combine(Paths.Data, "errors-sent.json");
    static readonly string StoragePath = System.IO.Path.Combine(Paths.Data, "runtime-storage.json");
    static readonly string CrashPath = System.IO.Path.Combine(Paths.Data, "crash.json");

    public static string Line(string area, string stage, string code, JsonObject props)
    {
        // Hostname goes last rather than into the sort, so it is findable without reading every other property.
        var parts = new List<string> { $"[error] {area}/{stage} {code}" };
        // Values are written as JSON with the outer quotes trimmed, so a string prints bare while
        // numbers and booleans print as they are.
        parts.AddRange(props.Where(p => p.Key != "hostname")
                             .OrderBy(p => p.Key, StringComparer.Ordinal)
                             .Select(p => p.Key + "=" + p.Value?.ToJsonString().Trim('"')));
        if (props["hostname"]?.GetValue<string>() is { Length: > 0 } host)
        {
            parts.Add("on " + host);
        }
        return string.Join(' ', parts);
    }

    public static void Report(string area, string stage, string code, JsonObject? props = null, string detail = "")
    {
        props ??= [];

        // hostname is in the key on purpose: a code can recur across machines, and leaving it out would drop a report
        // from a second machine as a duplicate of the first.
        var key = $"{area}/{stage}/{code}/{props["hostname"]?.GetValue<string>()}";
        var now = DateTime.UtcNow;
        string? write = null;
        var notify = false;

        lock (Gate)
        {
            // The window runs from the last written line, not the last repeat, so a steady repeat
            // still writes one line a minute.
            if (Lines.TryGetValue(key, out var last) && (now - last.At) < TimeSpan.FromMinutes(1))
            {
                Lines[key] = (last.At, last.Count + 1);
            }
            else
            {
                // Count is the repeats that were held back, plus one for the line that was
                // written. Written at 0 s, three repeats held back, next call at 75 s: "(×4 in the
                // last 75 s)".
                var repeats = Lines.TryGetValue(key, out var gone) && gone.Count > 0
                    ? $" (×{gone.Count + 1} in the last {(int)(now - gone.At).TotalSeconds} s)"
                    : "";

                Lines[key] = (now, 0);

                write = Line(area, stage, code, props) + repeats + (detail.Length > 0 ? " | " + detail : "");
            }

            // Separate from the window above: one delivery per key an hour.
            if (!Events.TryGetValue(key, out var sentAt) || (now - sentAt) >= TimeSpan.FromHours(1))
            {
                Events[key] = now;
                notify = true;
            }

            // The two maps have different horizons, so each prunes its own.
            if (Lines.Count > 200)
            {
                // Only entries past their window go, so the map can stay above 200 while every key
                // is fresh. A pruned key loses its held-back count.
                foreach (var gone in Lines.Where(p => (now - p.Value.At) >= TimeSpan.FromMinutes(1)).Select(p => p.Key).ToList())
                {
                    Lines.Remove(gone);
                }
            }
            if (Events.Count > 200)
            {
                foreach (var gone in Events.Where(p => (now - p.Value) >= TimeSpan.FromHours(1)).Select(p => p.Key).ToList())
                {
                    Events.Remove(gone);
                }
            }
        }

        // Written outside the lock so log I/O never holds Gate.
        if (write != null)
        {
            AppLog.Line(write);
        }

        if (!notify)
        {
            return;
        }

        // The props are cloned so that later changes by the caller do not reach the queued
        // message.
        Deliver(new JsonObject
        {
            ["type"] = "valbedex-error",
            ["area"] = area,
            ["stage"] = stage,
            ["code"] = code,
            ["props"] = props.DeepClone(),
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    static void Deliver(JsonObject message)
    {
        // Only the flag is read under the lock. Sending happens outside it.
        bool down;
        lock (Gate)
        {
            down = runtimeDown;
        }

        if (down)
        {
            NativeSend(message);
            return;
        }
        var runtime = UsageStats.Runtime;
        if (runtime is not { Ready: true })
        {
            // Queued until the runtime is ready, and capped so the list cannot grow for the whole session.
            lock (Gate)
            {
                // Beyond 20, messages are dropped without any trace.
                if (Early.Count < 20)
                {
                    Early.Add(message);
                }
                down = runtimeDown;
            }
            // RuntimeDown or Flush may have drained the queue since the flag was read: drained again.
            if (down || UsageStats.Runtime is { Ready: true })
            {
                Drain();
            }
            return;
        }
        runtime.Send(message, _ => { });
    }

    /// <summary>
    /// Called once the runtime has started, and RuntimeDown when it has not: clearing the failed latch and draining.
    /// </summary>
    public static void Flush()
    {
        lock (Gate)
        {
            runtimeDown = false;
        }
        Drain();
    }

    static void Drain()
    {
        List<JsonObject> early;
        lock (Gate)
        {
            // Copied and cleared first, because Deliver can add to Early again while the loop
            // runs.
            early = [.. Early];
            Early.Clear();
        }
        foreach (var message in early)
        {
            Deliver(message);
        }
    }

    public static void RuntimeDown()
    {
        lock (Gate)
        {
            runtimeDown = true;
        }
        Drain();
    }

    /// <summary>
    /// Set when the runtime could not start: reports then go out through the native sender.
    /// </summary>
    static bool runtimeDown;

    [GeneratedRegex(@"export const (\w+) = (?:'([^']*)'|(true|false));")]
    private static partial Regex ConfigLine();

    // One property key: snake case and at most 40 characters.
    [GeneratedRegex(@"^[a-z][a-z0-9_]{0,39}$")]
    private static partial Regex Snake();

    /// <summary>
    /// One code, method name or property value.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,39}$", RegexOptions.IgnoreCase)]
    private static partial Regex Token();

    // Returns (key, host) only when telemetry and error telemetry are both enabled and both values are present.
    private static (string Key, string Host)? Config()
    {
        try
        {
            var ours = Path.Combine(ExtensionRuntime.Root, "common", "telemetry-config.js");
            var values = ConfigLine().Matches(File.ReadAllText(ours)).Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value);

            // Compared as text, so 'true' in quotes enables it as well as bare true.
            if (values.GetValueOrDefault("TELEMETRY_ENABLED") != "true" || values.GetValueOrDefault("ERROR_TELEMETRY_ENABLED") != "true")
            {
                return null;
            }
            if (values.GetValueOrDefault("POSTHOG_API_KEY") is not { Length: > 0 } key || values.GetValueOrDefault("POSTHOG_HOST") is not { } host)
            {
                return null;
            }

            // Accepted only as the exact ingestion host. Anything else is refused rather than normalised: a telemetry
            // endpoint that quietly points elsewhere is worse than one that is off.
            if (!Uri.TryCreate(host, UriKind.Absolute, out var u) || u.Scheme != "https" || u.Host != "t.ingest.example")
            {
                return null;
            }
            return (key, host);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The install id kept in the runtime storage file, created there when it is missing.
    /// </summary>
    private static string? ClientId()
    {
        try
        {
            // A missing or non-object file starts empty. Other keys in an existing file are kept
            // when it is rewritten.
            var root = File.Exists(StoragePath) && JsonNode.Parse(File.ReadAllText(StoragePath)) is JsonObject o ? o : [];
            if (root["telemetryClientId"]?.GetValue<string>() is { Length: > 0 } id)
            {
                return id;
            }

            var made = Guid.NewGuid().ToString();
            root["telemetryClientId"] = made;
            Directory.CreateDirectory(Paths.Data);
            // Written beside the file and then moved over it, so an interrupted write never leaves
            // a truncated storage file.
            File.WriteAllText(StoragePath + ".new", root.ToJsonString());
            File.Move(StoragePath + ".new", StoragePath, overwrite: true);
            return made;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // No id this session: the report is dropped.
            return null;
        }
    }

    private static void NativeSend(JsonObject message)
    {
        if (!UsageStats.NoticeShown || !UsageStats.Enabled)
        {
            return;
        }

        var area = message["area"]?.GetValue<string>() ?? "";
        var stage = message["stage"]?.GetValue<string>() ?? "";
        var code = message["code"]?.GetValue<string>() ?? "";

        // && binds tighter than ||, so a code passes if it matches either Snake or Token. Config
        // and ClientId read files only after the cheap checks pass.
        if (!area.StartsWith("app_", StringComparison.Ordinal)
            || !Snake().IsMatch(stage) || !Snake().IsMatch(code) && !Token().IsMatch(code)
            || Config() is not { } config || ClientId() is not { } id)
        {
            return;
        }

        var build = new JsonObject();
        if (message["props"] is JsonObject extra)
        {
            foreach (var (key, value) in extra)
            {
                // Only scalar values with snake-case keys are kept. Objects and arrays are
                // dropped, and numbers and booleans pass unchecked.
                if (!Snake().IsMatch(key) || value is not JsonValue json)
                {
                    continue;
                }

                // String values must look like a token; only the hostname passes as it is.
                if (json.TryGetValue<string>(out var given) && key != "hostname" && !Token().IsMatch(given))
                {
                    continue;
                }
                build[key] = json.DeepClone();
            }
        }

        var fingerprint = $"{area}/{stage}/{code}/{build["hostname"]?.GetValue<string>()}";
        lock (Gate)
        {
            // File-backed, so a restart storm cannot re-send.
            Dictionary<string, DateTime> sent;
            try
            {
                sent = File.Exists(SentPath)
                    ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(SentPath)) ?? new() : new();
            }
            catch (Exception corrupted) when (corrupted is IOException or JsonException)
            {
                sent = new();
            }
            var now = DateTime.UtcNow;
            // Entries expire after a day, so a fingerprint goes out at most once a day and at most
            // 10 distinct ones per rolling day.
            foreach (var gone in sent.Where(p => (now - p.Value).TotalDays >= 1).Select(p => p.Key).ToList())
            {
                sent.Remove(gone);
            }
            // Per fingerprint: one report per distinct error, not per burst.
            if (sent.ContainsKey(fingerprint) || sent.Count >= 10)
            {
                return;
            }
            // Recorded before sending, so a send that fails still counts as sent.
            sent[fingerprint] = now;
            try
            {
                File.WriteAllText(SentPath, JsonSerializer.Serialize(sent));
            }
            catch (IOException)
            {
                // When the marker cannot be written the send cannot be remembered either, so nothing is sent.
                return;
            }
        }

        // Appended after the fingerprint on purpose, so these never change what counts as the same event.
        build["area"] = area;
        build["stage"] = stage;
        build["code"] = code;
        build["count"] = 1;
        build["native"] = true;
        build["locale"] = Strings.Locale;
        build["$process_person_profile"] = false;

        var payload = new JsonObject
        {
            ["api_key"] = config.Key, ["event"] = "error_occurred",
            ["distinct_id"] = id, ["properties"] = build
        };

        // The queued value, when there is one, so a report is dated for when it happened rather than when it could
        // finally be sent.
        if (message["at"]?.GetValue<long>() is { } at)
        {
            // "o" gives a round-trip ISO 8601 time with offset.
            payload["timestamp"] = DateTimeOffset.FromUnixTimeMilliseconds(at).ToString("o");
        }
        UsageStats.Send(config.Host + "/i/v0/e/", payload);
    }

    /// <summary>
    /// The native shell's handlers for UI-thread, unhandled and unobserved task exceptions.
    /// </summary>
    public static void Install()
    {
        // Sends UI-thread exceptions to ThreadException instead of ending the process. Windows
        // Forms requires this before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += delegate (object _, ThreadExceptionEventArgs e)
        {
            Report("app_runtime", "ui_exception", CodeOf(e.Exception), FrameOf(e.Exception), Detail(e.Exception));
        };

        AppDomain.CurrentDomain.UnhandledException += delegate (object _, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is not Exception ex)
            {
                return;
            }
            // Logged directly rather than through Report, because nothing queued or sent here
            // would survive the exit.
            AppLog.Line(Line("app_runtime", "crash", CodeOf(ex), FrameOf(ex)) + " | " + Detail(ex));

            // Stashed instead of sent: the process is about to die. Main reports it on next start.
            try
            {
                var stash = FrameOf(ex);
                stash["code"] = CodeOf(ex);
                stash["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Overwrites any earlier stash, so only the last crash is reported.
                File.WriteAllText(CrashPath, stash.ToJsonString());
            }
            catch (IOException)
            {
                // The log already holds the line above.
            }
        };

        TaskScheduler.UnobservedTaskException += delegate (object _, UnobservedTaskExceptionEventArgs e)
        {
            // A single inner exception is unwrapped so the code names the real type rather than
            // AggregateException.
            var shown = e.Exception.InnerExceptions.Count == 1 ? e.Exception.InnerExceptions[0] : e.Exception;
            Report("app_runtime", "task_exception", CodeOf(shown), FrameOf(shown), Detail(shown));
            // Marking it observed keeps the runtime from escalating it.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Reports the crash the previous run stashed.
    /// </summary>
    public static void ReportLastCrash()
    {
        try
        {
            if (!File.Exists(CrashPath))
            {
                return;
            }
            var stash = JsonNode.Parse(File.ReadAllText(CrashPath)) as JsonObject ?? [];
            // Deleted before reporting, so a failure while reporting cannot make every start
            // report the same crash again.
            File.Delete(CrashPath);

            var code = stash["code"]?.GetValue<string>() ?? "crashed";
            // Only version and method stay as props. The stashed time is not sent, so the report
            // is dated now.
            stash.Remove("code");
            stash.Remove("at");
            Report("app_runtime", "crash", code, stash);
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            // A stash that won't parse must not keep the shell from opening.
        }
    }
    // Runtime type name, never ex.Message: a message can carry the file path or a token like any other exception's.
    private static string CodeOf(Exception e)
    {
        var name = e.GetType().Name;
        // Names that end in neither suffix collapse to "crashed". NativeSend still drops names
        // longer than its 40-character token limit.
        return name.EndsWith("Exception", StringComparison.Ordinal) || name.EndsWith("Error", StringComparison.Ordinal) ? name : "crashed";
    }

    // The version and the first frame from this assembly only, never lines of code; the stack's own detail is logged
    // locally whole.
    private static JsonObject FrameOf(Exception e)
    {
        // Drops anything after '+', e.g. "1.2.3+abc" becomes "1.2.3".
        var props = new JsonObject { ["version"] = Application.ProductVersion.Split('+')[0] };
        // No file info, so no source paths or line numbers reach the props.
        foreach (var frame in new StackTrace(e, fNeedFileInfo: false).GetFrames())
        {
            var method = frame.GetMethod();
            if (method?.DeclaringType is { } type && type.Assembly == typeof(ErrorReport).Assembly)
            {
                // A nested type is named by its enclosing type.
                var where = (type.DeclaringType ?? type).Name + "." + method.Name;

                // A name that is not a token leaves method unset. Later frames are not tried.
                if (!Token().IsMatch(where))
                {
                    break;
                }
                props["method"] = where;
                break;
            }
        }
        return props;
    }

    /// <summary>
    /// Type, message and stack on one line, for the local log.
    /// </summary>
    static string Detail(Exception e) =>
        $"{e.GetType().Name}: {e.Message} {e.StackTrace?.Replace(Environment.NewLine, " ")}";

    /// <summary>
    /// <paramref name="code" /> as the dashboard groups on: negative exit codes are Windows NTSTATUS values as two's
    /// complement, so they are shown in hex.
    /// </summary>
    public static string ExitCode(int code) => code < 0 ? $"exit_0x{unchecked((uint)code):X8}" : $"exit_{code}";

    /// <summary><paramref name="hresult" /> in the same spelling, which is also what reads in an Event Viewer entry.</summary>
    public static string HResultCode(int hresult) => $"hresult_0x{unchecked((uint)hresult):X8}";

    /// <summary>
    /// The GPU vendor from an adapter name.
    /// </summary>
    public static string Vendor(string name)
    {
        // The first match wins, so the order decides a name that matches more than one vendor.
        // Empty or unmatched names give "other".
        var lower = name.ToLowerInvariant();

        if (lower.Contains("nvidia") || lower.Contains("geforce") || lower.Contains("quadro"))
        {
            return "nvidia";
        }

        if (lower.Contains("amd") || lower.Contains("radeon"))
        {
            return "amd";
        }

        if (lower.Contains("intel"))
        {
            return "intel";
        }

        if (lower.Contains("qualcomm") || lower.Contains("adreno"))
        {
            return "qualcomm";
        }

        return "other";
    }

    /// <summary>
    /// The failure class for a download: "disk_full" is actionable in a way a plain type name is not.
    /// </summary>
    public static string DownloadCode(Exception e)
    {
        switch (e)
        {
            // The low 16 bits of the HResult carry the error code. This case comes first, so a
            // matching HttpIOException is disk_full, not offline.
            case IOException io when (io.HResult & 0xFFFF) is 39 or 112:
                return "disk_full";
            case HttpRequestException or HttpIOException:
                return "offline";
            case IOException { InnerException: SocketException }:
                return "offline";
            // Any cancellation, HttpClient's own timeout included, is reported as a timeout.
            case OperationCanceledException:
                return "timeout";
            default:
                return CodeOf(e);
        }
    }

}
