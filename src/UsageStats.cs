using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PrivateWritingAssistant;

/// Usage events. Nothing is sent until someone has been told, and nothing but the switch itself
/// once they have turned it off.
static partial class UsageStats
{
    /// Whether to send anything at all, as people set it.
    public static bool Enabled => Settings.Current.UsageStats;
    public static bool NoticeShown => Settings.Current.UsageStatsNoticeShown;

    /// The live runtime, to ask it to send, and the app people are working in.
    public static ExtensionRuntime? Runtime { get; set; }
    public static Func<string?>? FrontApp { get; set; }

    /// <summary>
    /// One client is shared by every send. A post still running after 20 seconds is cancelled, and
    /// that arrives below as a TaskCanceledException.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    [GeneratedRegex("^[a-z][a-z0-9_]{0,63}$")] private static partial Regex EventName();

    /// Something to note. Arrives from more than one thread and during startup, before the
    /// runtime is up; those wait in Early until Flush.
    public static void Record(string name, JsonObject? props = null)
    {
        // Names must start with a lowercase letter and use at most 64 of a-z, 0-9 and underscore.
        // Anything else, such as "App_Open", is dropped before it can be queued.
        if (!EventName().IsMatch(name)) return;
        // The props are cloned because a JsonNode can belong to only one parent. The clone also
        // keeps later changes by the caller out of what is sent.
        if (Runtime is { Ready: true } runtime)
            runtime.Send(new JsonObject
            {
                ["type"] = "odgc-telemetry",
                ["event"] = name,
                ["props"] = props?.DeepClone() ?? new JsonObject(),
            }, _ => { });
        else
        {
            lock (Early) if (Early.Count < 20) Early.Add((name, props?.DeepClone() as JsonObject));
            // The runtime may have got ready, and Flush run, since it was looked at.
            if (Runtime is { Ready: true }) Flush();
        }
    }

    /// <summary>
    /// Holds at most 20 events; later ones are dropped until Flush.
    /// </summary>
    static readonly List<(string, JsonObject?)> Early = new();

    public static void Flush()
    {
        List<(string, JsonObject?)> rest;
        // The list is emptied under the lock and replayed outside it. If the runtime is still not
        // ready, Record queues them again, up to the same limit of 20.
        lock (Early) { rest = Early.ToList(); Early.Clear(); }
        foreach (var (name, props) in rest) Record(name, props);
    }

    /// From the page, through the channel.
    public static void Send(string? href, JsonObject? body)
    {
        if (!Uri.TryCreate(href, UriKind.Absolute, out var url)
            || url.Scheme != "https" || url.Host != "t.ingest.example") return;
        var name = body?["event"]?.GetValue<string>();
        // "$exception" is the only name let through that fails the pattern.
        if (name == null || (!EventName().IsMatch(name) && name != "$exception")) return;
        // Nothing leaves until people have been told, and the switch has to reach the server
        // or the count freezes at whoever said yes once.
        if (!NoticeShown || (!Enabled && name != "usage_stats_toggled")) return;

        var props = body["properties"] as JsonObject ?? new();
        // These events never carry the front app as hostname.
        var noFrontApp = name.StartsWith("app_", StringComparison.Ordinal) || name == "$exception" || name == "model_health";

        props["app"] = "windows_app";            // overriding anything that came with it
        props.Remove("browser_name");
        // An error from the app itself keeps the hostname it came with; anything else gets the app in front.
        var native = name == "error_occurred" && props["area"]?.GetValue<string>() is { } area && area.StartsWith("app_", StringComparison.Ordinal);
        var target = native ? props["hostname"]?.GetValue<string>() : (noFrontApp ? null : FrontApp?.Invoke());
        if (!string.IsNullOrEmpty(target)) props["hostname"] = target.ToLowerInvariant(); else props.Remove("hostname");
        // Build 22000 and above is reported as 11; anything lower is reported as 10.
        props["os_version"] = Environment.OSVersion.Version.Build >= 22000 ? 11 : 10;
        // Build metadata after '+' is dropped, so "1.4.2+abc" becomes "1.4.2".
        props["app_version"] = Application.ProductVersion.Split('+')[0];
        props["arch"] = Hardware.IsArm64 ? "arm64" : "x64";
        if (StorePackage.FamilyName != null) props["store"] = true;
        body["properties"] = props;

        var data = body.ToJsonString();
        // Fire and forget.
        _ = Task.Run(async () =>
        {
            try
            {
                using var content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                // The response is disposed unread, and the status code is ignored.
                using var response = await Http.PostAsync(url, content);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        });
        if (System.Diagnostics.Debugger.IsAttached) AppLog.Line($"[stats] sent {name}");
    }
}
