using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrivateWritingAssistant;

// Hosts the extension's own app logic - its background script and any page it opens - in a hidden WebView2,
// from the bundle in the app's extension folder.
internal sealed class ExtensionRuntime : IDisposable
{
    public const string Host = "extension.pwa.example";

    public static readonly string BaseUrl = "https://" + Host + "/";

    private static void Log(string line) => AppLog.Line("[runtime] " + line);

    // The WebView2 is never shown. It only gives the extension's code a place to run.
    private readonly Form window;
    private WebView2 view;
    private readonly bool               debug;
    private int                         counter;
    public Action<string, JsonObject>? OnTelemetry;
    public Action? OnOpenSettings;
    public event Action? StorageChanged;
    public bool                         Ready { get; private set; }
    // Everything that was asked of the extension before it had set itself up, in the order it was asked.
    private readonly List<(string Method, JsonNode[] Args)> waiting = [];
    private readonly Dictionary<string, RuntimePort> ports = [];
    private readonly Dictionary<string, Action<JsonNode?>> replies = [];
    // The pages hosted in the window (the settings page) and what they have open.
    private readonly Dictionary<string, IRuntimeContent> contents = [];
    // "{PageId}|{portId}" for the ports the pages' own scripts have open, so a port arriving back with a
    // message can still be matched to the page it was opened from.
    private readonly HashSet<string> contentPorts = [];
    // What the extension's storage holds, as the runtime persists it, so a page's own copy can start off with
    // the opening values instead of asking.
    public JsonObject LatestStorage { get; private set; } = [];

    public CoreWebView2Environment? Environment { get; private set; }
    // Fires when the runtime has set itself up, and again when its process was lost. The caller must reattach
    // every open page after a restart, because the ports it had with the worker are gone.
    public event Action? ReadyChanged;

    /// <summary>
    /// Both the manifest and the runtime page must be in the bundle for the runtime to start.
    /// </summary>
    public static bool Available => File.Exists(Path.Combine(Root, "manifest.json")) &&
                                    File.Exists(Path.Combine(Root, "__runtime", "runtime.html"));

    public ExtensionRuntime(bool debug)
    {
        this.debug = debug;
        // The form is off screen, fully transparent and kept off the taskbar, so the brief Show at
        // start-up never appears.
        window = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            Location = new Point(-20000, -20000), Size = new Size(10, 10), Opacity = 0 };
        view = new WebView2 { Dock = DockStyle.Fill };
        window.Controls.Add(view);
    }

    public async Task StartAsync()
    {
        if (!Available)
        {
            Log("the extension's files aren't in the app");
            ErrorReport.RuntimeDown();
            return;
        }

        string boot;
        try { boot = BootScript(BaseBoot()); }
        catch (Exception x) when (x is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { Log("couldn't read the extension's manifest: " + x.Message); ErrorReport.RuntimeDown(); ErrorReport.Report("app_runtime", "manifest", x.GetType().Name, null, ""); return; }

        try
        {
            // Showing the form once gives it a window handle, which the WebView2 control needs
            // before it can be set up; hiding it straight away keeps it out of sight.
            window.Show();
            window.Hide();
            var options = new CoreWebView2EnvironmentOptions
            {
                // Keeps the hidden page running at full rate, and lets it reach the local endpoints without
                // private-network checks.
                AdditionalBrowserArguments = "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows " +
                    "--disable-features=BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessSendPreflights,LocalNetworkAccessChecks",
            };
            var environment = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(Paths.Data, "WebView2"), options);
            await view.EnsureCoreWebView2Async(environment);
            Environment = environment;
        }
        catch (WebView2RuntimeNotFoundException)
        { ErrorReport.RuntimeDown(); ErrorReport.Report("app_runtime", "webview2", "unavailable", null, "WebView2 isn't installed on this PC"); return; }
        catch (Exception x)
        { ErrorReport.RuntimeDown(); ErrorReport.Report("app_runtime", "webview2", x is COMException c ? ErrorReport.HResultCode(c.HResult) : x.GetType().Name, null, $"WebView2 didn't start: {x.GetType().Name} {x.Message}"); return; }

        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = debug;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;

        // With Deny, the folder is served only to documents on this host and not to other origins.
        core.SetVirtualHostNameToFolderMapping(Host, Root, CoreWebView2HostResourceAccessKind.Deny);

        // These scripts run in every document this view creates, reloads included, before the
        // page's own scripts, so __pwaBoot and __pwaStore are always there first.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(boot);
        // The sentence store, which every context can query.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            File.ReadAllText(Path.Combine(Root, "__runtime", "sentence-store.js")) + "\n" +
            ";self.__pwaStore = new PWASentenceStore.SentenceStore();");
        core.WebMessageReceived += (_, e) => Received(e.WebMessageAsJson);
        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Allow;
        };
        core.ProcessFailed += (_, e) =>
        {
            ErrorReport.Report("app_runtime", "runtime_ended", "crashed", new JsonObject
            {
                ["kind"] = e.ProcessFailedKind.ToString().ToLowerInvariant(),
                ["reason"] = e.Reason.ToString().ToLowerInvariant(),
                ["ready"] = Ready,
            }, "");
            Log($"the page's process ended ({e.ProcessFailedKind}); restarting");
            Restarted();
            // Restarted runs before the reload so that Ready is false, and anything asked while
            // the page loads again is queued until the new page reports ready.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited) core.Reload();
            // The browser process took the view with it, closed for good: a new view starts over
            // once this handler has returned.
            else window.BeginInvoke(new Action(() =>
            {
                view.Dispose();
                window.Controls.Add(view = new WebView2 { Dock = DockStyle.Fill });
                _ = StartAsync();
            }));
        };
        core.NavigationCompleted += (_, e) =>
        {
            // A load that succeeds is not reported; only a failed one is.
            if (!e.IsSuccess) ErrorReport.RuntimeDown();
            if (!e.IsSuccess) ErrorReport.Report("app_runtime", "page_load", "unavailable",
                new JsonObject { ["status"] = e.WebErrorStatus.ToString().ToLowerInvariant() },
                $"the runtime's page didn't load: {e.WebErrorStatus}");
        };
        core.Navigate(BaseUrl + "__runtime/runtime.html");
        Log("starting");
    }

    // The runtime's process ended and is being started again: every port it had is closed and no reply still
    // outstanding will come back.
    private void Restarted()
    {
        // While Ready is false, Call queues everything until the reloaded page reports ready.
        Ready = false;
        foreach (var port in ports.Values) { port.Open = false; port.OnDisconnect?.Invoke(); }
        ports.Clear();
        replies.Clear();
        foreach (var id in contentPorts.ToList())
            if (Content(id) is var (page, bare)) page.Deliver("portClosed", [JsonValue.Create(bare)]);
        contentPorts.Clear();
        ReadyChanged?.Invoke();
    }

    public void Attach(IRuntimeContent page) => contents[page.PageId] = page;

    public void Detach(IRuntimeContent page)
    {
        contents.Remove(page.PageId);
        // The prefix includes the '|', so page "a" doesn't match "ab|1". The matches are copied
        // first because the set is changed inside the loop.
        foreach (var id in contentPorts.Where(i => i.StartsWith(page.PageId + "|", StringComparison.Ordinal)).ToList())
        {
            contentPorts.Remove(id);
            Call("portClosed", JsonValue.Create(id)!);
        }
    }

    public string ContentBoot()
    {
        // withStorage is false so the file isn't read again, because that would reset
        // LatestStorage to what is on disk. The page gets a clone instead, since LatestStorage's
        // nodes can't also belong to the boot object.
        var boot = BaseBoot(withStorage: false);
        boot["storage"] = LatestStorage.DeepClone();
        boot["context"] = "content";
        boot["debug"] = false;
        // Only the worker's boot carries installReason.
        boot.Remove("installReason");
        return BootScript(boot);
    }

    public void SetStorage(JsonObject items)
    {
        var changes = new JsonObject();
        foreach (var (key, value) in items)
            changes[key] = value is null ? new JsonObject() : new JsonObject { ["newValue"] = value.DeepClone() };
        Call("storageWrite", changes);
    }

    // Returns whether a page's message is one of the runtime API's and has been handled; anything else is the
    // page's own.
    public bool FromContent(IRuntimeContent page, JsonObject message)
    {
        // The page's id goes in front so that ports and messages from different pages can't share
        // an id in the worker. For example, port "3" from page "settings" becomes "settings|3".
        string Id(string key) => page.PageId + "|" + (message[key]?.GetValue<string>() ?? "");
        switch (message["kind"]?.GetValue<string>())
        {
            case "contentConnect":
            {
                var portId = message["portId"]?.GetValue<string>();
                // A message without a portId still counts as handled, so it isn't passed on as the
                // page's own.
                if (portId is null) return true;
                contentPorts.Add(Id("portId"));
                Call("connect", JsonValue.Create(Id("portId"))!,
                    JsonValue.Create(message["name"]?.GetValue<string>() ?? "")!,
                    new JsonObject { ["url"] = BaseUrl + "__runtime/native-content.html" });
                return true;
            }
            case "contentPort":
            {
                var portId = message["portId"]?.GetValue<string>();
                var body = message["message"];
                if (portId is not null && body is not null) Call("portMessage", JsonValue.Create(Id("portId"))!, body);
                return true;
            }
            case "contentPortClosed":
            {
                var portId = message["portId"]?.GetValue<string>();
                if (portId is null) return true;
                contentPorts.Remove(Id("portId"));
                Call("portClosed", JsonValue.Create(Id("portId"))!);
                return true;
            }
            case "contentSend":
            {
                var id = message["id"]?.GetValue<string>();
                if (id is not null) Call("message", JsonValue.Create(Id("id"))!, message["message"]!, new JsonObject());
                return true;
            }
            case "storageWrite":
                if (message["changes"] is JsonObject changes) Call("storageWrite", changes);
                return true;
            // The pages copy onto the clipboard through the app.
            case "clipboard":
                AppClipboard.Set(message["text"]?.GetValue<string>() ?? "", message["html"]?.GetValue<string>());
                return true;
            case "openSettings":
            case "telemetry":
            case "open":
            case "log":
            case "errorLog":
                Handle(message, message["kind"]?.GetValue<string>()!, true);
                return true;
            default: return false;
        }
    }

    // Splits a "{PageId}|{rest}" back apart, for messages arriving from the worker about a page a port is open from.
    private (IRuntimeContent Page, string Id)? Content(string id)
    {
        var at = id.IndexOf('|');
        // The separator has to come after at least one character. The runtime's own ids such as
        // "port-4" or "msg-7" have no '|', so they never resolve to a page. "settings|3" gives
        // that page and "3".
        return at > 0 && contents.TryGetValue(id[..at], out var page) ? (page, id[(at + 1)..]) : null;
    }

    // What one change does to what the extension holds by now: a change with a newValue adds or replaces the
    // entry, and one without one removes it.
    private void ApplyToLatest(JsonObject changes)
    {
        foreach (var (key, value) in changes)
            if (value is JsonObject change)
            {
                // TryGetPropertyValue tells a present newValue of null apart from a missing one:
                // the first keeps the key with null, the second removes it.
                if (change.TryGetPropertyValue("newValue", out var v)) LatestStorage[key] = v?.DeepClone();
                else LatestStorage.Remove(key);
            }
    }

    // Asks the runtime for a kept port; the worker reports back on it.
    public RuntimePort Connect(string name, string senderUrl)
    {
        // One counter serves ports and messages and is never reset, so an id from before a restart
        // is never reused within a run. For example, port-1, then msg-2, then port-3.
        var port = new RuntimePort(this, $"port-{++counter}", name);
        ports[port.Id] = port;
        Call("connect", JsonValue.Create(port.Id)!, JsonValue.Create(name)!, new JsonObject { ["url"] = senderUrl });
        return port;
    }

    // Asks the worker to hand a message to whatever the extension has listening, without keeping a port
    // open.
    public void Send(JsonNode message, Action<JsonNode?> reply)
    {
        var id = $"msg-{++counter}";
        replies[id] = reply;
        Call("message", JsonValue.Create(id)!, message, new JsonObject());
    }

    internal void ClosePort(RuntimePort port)
    {
        ports.Remove(port.Id);
        Call("portClosed", JsonValue.Create(port.Id)!);
    }

    // Anything told to the runtime before it has set itself up is kept and sent once it has.
    internal void Call(string method, params JsonNode[] args)
    {
        // What is kept when it arrives has to be the values as they then were, not as they are by the time the
        // runtime is there to handle them.
        if (!Ready || view.CoreWebView2 is null)
        {
            waiting.Add((method, args.Select(a => a?.DeepClone()!).ToArray()));
            return;
        }
        // A JsonNode can belong to only one parent, so each argument is cloned before it goes into
        // the array; a body taken from a parsed message already has a parent.
        var json = new JsonArray(args.Select(a => a?.DeepClone()!).ToArray()).ToJsonString();
        // The trailing "; 0" makes the script's result a plain number, so whatever apply returned
        // isn't serialised back to the app.
        Run($"__pwaRuntime.{method}.apply(__pwaRuntime, {json}); 0", method);
    }

    // Reads a value out of the runtime context. Null when there's nothing to give, or the window
    // isn't there to give it.
    public async Task<JsonNode?> Evaluate(string expression)
    {
        if (view.CoreWebView2 is null) return null;
        try
        {
            var raw = await view.CoreWebView2.ExecuteScriptAsync(expression);
            // ExecuteScriptAsync hands back the result as JSON text, which is "null" for null and
            // undefined.
            return string.IsNullOrEmpty(raw) || raw == "null" ? null : JsonNode.Parse(raw);
        }
        catch (Exception x) when (x is InvalidOperationException or System.Text.Json.JsonException or COMException)
        { Log("a script failed: " + x.GetType().Name); return null; }
    }

    // Calls one of the sentence store's own methods with plain arguments, reading back whatever it returns
    // (null for nothing).
    public Task<JsonNode?> Store(string method, params JsonNode?[] args) =>
        Evaluate($"(() => {{ const r = __pwaStore.{method}.apply(__pwaStore, " +
                 new JsonArray(args.Select(a => a?.DeepClone()).ToArray()).ToJsonString() +
                 "); return r === undefined ? null : r; })()");

    private async Task Run(string script, string what)
    {
        try { await view.CoreWebView2.ExecuteScriptAsync(script); }
        catch (Exception x) when (x is InvalidOperationException or COMException)
        { Log($"{what} failed: {x.GetType().Name}"); }
    }

    private void Received(string json)
    {
        JsonObject message;
        try { message = JsonNode.Parse(json) as JsonObject ?? throw new System.Text.Json.JsonException(); }
        catch (System.Text.Json.JsonException) { return; }
        var kind = message["kind"]?.GetValue<string>();
        if (kind is null) return;

        switch (kind)
        {
            case "ready":
                // Ready is set before the queue is replayed, so the replayed calls go straight to
                // the page instead of back into the queue. They are sent in the order they were
                // asked.
                Ready = true;
                Log("ready (extension " + (message["version"]?.GetValue<string>() ?? "?") + ")");
                // The queue is copied and cleared before the replay, so the loop never walks a
                // list that is being added to.
                var pending = waiting.ToList();
                waiting.Clear();
                foreach (var (method, args) in pending) Call(method, args);
                ReadyChanged?.Invoke();
                break;
            case "port":
            {
                var portId = message["portId"]?.GetValue<string>();
                var body = message["message"];
                if (portId is not null && body is not null)
                {
                    // The app's own ports are checked first, and only then the ports the pages
                    // opened.
                    if (ports.TryGetValue(portId, out var port)) port.OnMessage?.Invoke(body);
                    else if (Content(portId) is var (page, id)) page.Deliver("portMessage", JsonValue.Create(id)!, body);
                }
                break;
            }
            case "portClosed":
            {
                var portId = message["portId"]?.GetValue<string>();
                if (portId is null) break;
                // When the worker closes a port, the port is dropped here without sending
                // portClosed back.
                if (ports.Remove(portId, out var port)) { port.Open = false; port.OnDisconnect?.Invoke(); }
                else if (Content(portId) is var (page, id)) { contentPorts.Remove(portId); page.Deliver("portClosed", JsonValue.Create(id)!); }
                break;
            }
            case "reply":
            {
                var id = message["id"]?.GetValue<string>();
                if (id is null) break;
                // Each reply callback runs at most once, because it is removed as it is called.
                if (replies.Remove(id, out var reply)) reply(message["response"]);
                else if (Content(id) is var (page, bare)) page.Deliver("reply", JsonValue.Create(bare)!, message["response"]);
                break;
            }
            case "storageChanged":
                if (message["changes"] is JsonObject changes)
                {
                    ApplyToLatest(changes);
                    // A page's own copy (the settings page's, while it's open) stays in step instead of holding
                    // on to what it opened with.
                    foreach (var page in contents.Values.ToList()) page.Deliver("storageChanged", changes);
                    StorageChanged?.Invoke();
                }
                break;
            // The worker's whole storage, kept on disk for the next start.
            case "storage":
                if (message["items"] is JsonObject items)
                    try
                    {
                        Directory.CreateDirectory(Paths.Data);
                        File.WriteAllText(StoragePath + ".new", items.ToJsonString());
                        // The storage is written to a side file and then moved over the old one,
                        // so a write that fails partway leaves the previous file whole.
                        File.Move(StoragePath + ".new", StoragePath, overwrite: true);
                    }
                    catch (IOException x) { Log("couldn't keep the storage: " + x.Message); }
                break;
            case "open":
            case "log":
            case "openSettings":
            case "telemetry":
            case "errorLog":
                Handle(message, kind, false);
                break;
            case "native":
            {
                // There is no native host here, so a request for it is answered with nothing rather than
                // holding up whatever asked.
                var id = message["id"]?.GetValue<string>();
                // The worker gets a reply for that id straight away, with no response in it.
                if (id is not null) Call("reply", JsonValue.Create(id)!, null);
                break;
            }
        }
    }

    // From the extension's script or one of the pages it opened.
    private void Handle(JsonObject message, string kind, bool fromContent)
    {
        switch (kind)
        {
            case "open":
            {
                var url = message["url"]?.GetValue<string>();
                // Only https links are opened; http, file and any other scheme are just logged.
                // Process.Start can return null when no new process is started, which the ?.
                // allows for.
                if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https")
                    try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); } catch (Win32Exception) { }
                else Log("not opening a link that isn't a web page");
                break;
            }
            case "log":
                if (debug) Log((fromContent ? "page " : "") + message["level"]?.GetValue<string>() + ": " + message["text"]?.GetValue<string>());
                break;
            case "openSettings": OnOpenSettings?.Invoke(); break;
            case "errorLog":
            {
                var line = message["line"]?.GetValue<string>();
                if (line is null) break;
                // The detail is added only when debugging.
                var detail = debug ? message["detail"]?.GetValue<string>() : null;
                Log((fromContent ? "page " : "") + line + (string.IsNullOrEmpty(detail) ? "" : " | " + detail));
                break;
            }
            case "telemetry":
            {
                var url = message["url"]?.GetValue<string>();
                if (url is not null && message["body"] is JsonObject body) OnTelemetry?.Invoke(url, body);
                break;
            }
        }
    }

    // What every context of the extension starts from: the manifest, the messages, the languages and, for the
    // worker, the kept storage. An unreadable storage file starts the worker off empty.
    private JsonObject BaseBoot(bool withStorage = true)
    {
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "manifest.json")))!;
        // The UI locale's messages over the bundled English ones, so a missing key falls back to English.
        var locale = Strings.Locale;
        var messages = Catalogue("en");
        // A key in both catalogues takes the locale's value, and a key only in English keeps
        // English. Each value is cloned because it still belongs to the locale's catalogue object.
        if (locale != "en") foreach (var (key, value) in Catalogue(locale)) messages[key] = value?.DeepClone();

        var storage = new JsonObject();
        var existed = File.Exists(StoragePath);
        if (withStorage)
        {
            // A file that parses to something other than an object also starts the storage off
            // empty.
            try { if (existed) storage = JsonNode.Parse(File.ReadAllText(StoragePath)) as JsonObject ?? []; }
            catch (Exception x) when (x is IOException or System.Text.Json.JsonException)
            { Log("the kept storage is unreadable (" + x.GetType().Name + "); starting afresh"); }
            // The app's own usage-stats settings overwrite whatever the kept storage held, on
            // every start.
            storage["usageStatsEnabled"] = UsageStats.Enabled;
            storage["usageStatsNoticeShown"] = UsageStats.NoticeShown;
            LatestStorage = (JsonObject)storage.DeepClone();
        }

        // The app's UI culture first, then the system's, then English, each once.
        var languages = new JsonArray();
        // Distinct is case-sensitive, and empty names are skipped. An app culture of "de-DE" and a
        // system culture of "en-US" give ["de-DE", "en-US", "en"].
        foreach (var tag in new[] { Strings.Culture.Name, System.Globalization.CultureInfo.CurrentCulture.Name, "en" }.Distinct())
            if (!string.IsNullOrEmpty(tag)) languages.Add(tag);

        var boot = new JsonObject
        {
            ["baseURL"] = BaseUrl,
            ["manifest"] = manifest,
            ["messages"] = messages,
            ["uiLocale"] = locale,
            ["acceptLanguages"] = languages,
            ["storage"] = storage,
        };
        // "install" is given only when no storage file existed before this start; otherwise the
        // value is JSON null.
        boot["installReason"] = existed ? null : "install";
        boot["debug"] = debug;
        boot["allowedOrigins"] = new JsonArray
        {
            // The local endpoints the extension may talk to.
            "http://127.0.0.1:47311",
            "http://127.0.0.1:47312",
        };
        return boot;
    }

    // The boot the overlay's own script gets: empty storage and no allowed origins.
    public static string OverlayBoot()
    {
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "manifest.json")))!;
        var locale = Strings.Locale;
        var messages = Catalogue("en");
        if (locale != "en") foreach (var (key, value) in Catalogue(locale)) messages[key] = value?.DeepClone();
        return BootScript(new JsonObject
        {
            ["baseURL"] = BaseUrl,
            ["manifest"] = manifest,
            ["messages"] = messages,
            ["uiLocale"] = locale,
            ["storage"] = new JsonObject(),
            ["context"] = "overlay",
            ["allowedOrigins"] = new JsonArray(),
        });
    }

    // _locales/{locale}/messages.json, or nothing when it's missing or not valid JSON.
    internal static JsonObject Catalogue(string locale)
    {
        var file = Path.Combine(Root, "_locales", locale, "messages.json");
        try { return !File.Exists(file) ? [] : JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    private static string BootScript(JsonObject boot)
    {
        // Written with the JavaScript encoder so the JSON is safe to place inside a script.
        var json = boot.ToJsonString(new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default });
        return "self.__pwaBoot = " + json + ";";
    }

    public void Dispose()
    {
        view.Dispose();
        window.Dispose();
    }

    // The extension's storage as the worker last wrote it.
    private static readonly string StoragePath = Path.Combine(Paths.Data, "runtime-storage.json");

    public static readonly string Root = Path.Combine(AppContext.BaseDirectory, "extension");
}
