/*
 * Runs the Windows tray app: it builds the notification-area icon and menu, picks a model,
 * downloads it with source switching and backoff, starts llama-server and polls its health until
 * it is ready, and answers the browser extension's local HTTP requests. The `generation` counter
 * ties the async work together: StartModel and Dispose bump it, and download callbacks and retries
 * compare the run number they captured against it, so work from a superseded run stops. The
 * `state`, `received`, `total` and `paused` fields feed both the tray text (SetState) and the JSON
 * the status server returns. Menu items are built once in the constructor and re-synced from
 * settings, the registry and the extension's storage each time the menu opens.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrivateWritingAssistant;

/// <summary>
/// The tray icon, its menu, and the localhost server the browser extension talks to.
/// </summary>
sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// The per-user Run key Windows reads at logon. RunValue is the name of this app's own entry
    /// under it, and OpensAtStart and SetOpenAtStart only ever read or write that one value.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "PrivateWritingAssistant";

    /// <summary>
    /// The tray icon that shows the menu below. It is created late in the constructor, so SetState
    /// checks it for null.
    /// </summary>
    readonly NotifyIcon tray;
    readonly ContextMenuStrip menu;
    /// <summary>
    /// These items are rewritten by SetState, by the speed check and by ChooseModel, so they are
    /// kept as fields.
    /// </summary>
    readonly ToolStripMenuItem stateLine, progressLine, noticeItem, upgradeItem;
    /// <summary>
    /// The clickable model items only. RefreshModelChecks matches each item's Tag (the model id)
    /// against currentModel to set its checkmark.
    /// </summary>
    readonly List<ToolStripMenuItem> modelItems = [];
    /// <summary>
    /// Polls llama-server every second while it loads. CheckHealth stretches the interval to 5 s
    /// once the model is ready, and SwitchModel puts it back to 1 s.
    /// </summary>
    readonly System.Windows.Forms.Timer health = new() { Interval = 1000 };

    readonly LlamaServer server = new();
    /// <summary>
    /// Serves the extension's local requests through AnswerStatusRequest. It is started in the
    /// constructor and disposed in Dispose.
    /// </summary>
    readonly StatusServer status;
    readonly SynchronizationContext ui;
    readonly Icon icon;
    /// <summary>
    /// Only created with --probe. Otherwise it stays null and is only touched in Dispose.
    /// </summary>
    readonly EveryAppProbe? probe;
    /// <summary>
    /// Null when ExtensionRuntime.Available is false. In that case the other-apps, Quick Actions
    /// and usage-stats items are hidden, and every runtime call is skipped through null checks.
    /// </summary>
    readonly ExtensionRuntime? runtime;
    /// <summary>The menu item's checkmark follows this.</summary>
    EveryAppChecker? everyApp;
    readonly Settings settings = Settings.Current;
    /// <summary>
    /// Named, auto-reset event in the session-local namespace. The wait registered in the
    /// constructor turns each signal into one ShowMenu call on the UI thread.
    /// </summary>
    readonly EventWaitHandle openRequests = new(false, EventResetMode.AutoReset, @"Local\PrivateWritingAssistant.Open");
    readonly ToolStripMenuItem everyAppItem;
    readonly ToolStripMenuItem quickActionsItem;
    /// <summary>
    /// The per-site restore items currently inserted below quickActionsItem. They are removed,
    /// disposed and rebuilt each time the menu opens.
    /// </summary>
    readonly List<ToolStripItem> quickActionsAppItems = [];
    /// <summary>
    /// Set from the --debug-runtime and --test-answers flags. They are passed on to the runtime and
    /// to the other-apps checker.
    /// </summary>
    readonly bool debugRuntime, testAnswers;
    /// <summary>
    /// Null in the Store build, where the logon entry is not this app's to change. Code that
    /// touches it checks for null first.
    /// </summary>
    readonly ToolStripMenuItem? startItem;
    readonly ToolStripMenuItem statsItem;

    /// <summary>
    /// The model this run is for. The download, the server start, the status JSON and the speed
    /// check all read it, and only SwitchModel and construction set it.
    /// </summary>
    ModelChoice currentModel;
    ModelState state = ModelState.Starting;
    /// <summary>
    /// Download byte counts. They are only shown, in the menu, the tooltip and the status JSON,
    /// while the state is Downloading. A total of 0 means the size isn't known yet.
    /// </summary>
    long received, total;
    bool paused;
    ModelDownloader? downloader;
    /// <summary>
    /// The index into the current model's Sources for the next attempt. It carries over across
    /// retries and resets to 0 in StartModel.
    /// </summary>
    int sourceIndex;
    /// <summary>
    /// Indexes of sources whose download ended in Failed. SwitchSource skips them until StartModel
    /// clears the set.
    /// </summary>
    readonly HashSet<int> failedSources = [];
    /// <summary>
    /// The retry wait in seconds. It goes 5, 10, 20, 40, 60, 60… across Retry outcomes, and resets
    /// to 5 in StartModel.
    /// </summary>
    int retryDelay = 5;
    (DateTime Started, bool Resumed)? downloadStarted;
    int generation;          // Bumped on every download or load start, so a stale callback stops
    bool answered;           // Whether llama-server has loaded the model on this run

    /// <summary>
    /// The order of steps matters. The synchronization context is installed before anything awaits.
    /// The model is chosen before OpenAtStartByDefault, because ChooseInitialModel can set
    /// OpenAtStartDefaultApplied. The menu and tray exist before StartModel, whose SetState writes
    /// to them.
    /// </summary>
    public TrayApp(string[] args)
    {
        menu = new ContextMenuStrip
        {
            RightToLeft = Strings.RightToLeft ? RightToLeft.Yes : RightToLeft.No,
            ShowItemToolTips = true,
        };

        // A WinForms app runs in an STA, where awaiting a WebView2 call leaves the UI thread. Keep
        // state changes on this context.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        // Installing it means the continuations after awaits in this class (Download, CheckHealth,
        // the speed check) resume on the UI thread, where the menu items and state fields are
        // touched.
        SynchronizationContext.SetSynchronizationContext(ui);

        // Before the log starts, so its first line has this PC's memory
        Hardware.Detect(server.Binary, settings.GpuFailed);
        // Crash reporting and the first log line follow, so both go into the log that has just
        // started.
        AppLog.Start();
        ErrorReport.ReportLastCrash();
        AppLog.Line($"Started{(args.Length > 0 ? " with " + string.Join(' ', args) : "")}; display language {Strings.Culture.Name}, text in {Strings.Locale}");
        // Chosen before the menu is built, because the model checkmarks and the upgrade item's
        // visibility compare against currentModel.
        currentModel = ChooseInitialModel();

        // A Store install skips the URL-scheme registration in the registry and only logs its
        // package family name.
        if (StorePackage.FamilyName != null)
            AppLog.Line($"Installed from the Microsoft Store package {StorePackage.FamilyName}");
        else
            RegisterLinkScheme();        // Lets the browser extension launch or wake us by URL

        if (args.Contains("--probe", StringComparer.OrdinalIgnoreCase))
            probe = new EveryAppProbe();    // Logs every window the app notices; for checking detection

        debugRuntime = args.Contains("--debug-runtime", StringComparer.OrdinalIgnoreCase);
        testAnswers = args.Contains("--test-answers", StringComparer.OrdinalIgnoreCase);
        if (ExtensionRuntime.Available)
        {
            // The extension's own page, JS and CSS, run here in a hidden WebView2. Statistics go
            // through it too.
            runtime = new ExtensionRuntime(debugRuntime);
            // Usage stats go out through the runtime. FrontApp is read lazily, so it reports
            // whichever app the other-apps checker sees at send time, or null while checking is
            // off.
            UsageStats.Runtime = runtime;
            UsageStats.FrontApp = () => everyApp?.App;
            runtime.OnTelemetry = UsageStats.Send;
            runtime.OnOpenSettings = () => ShowMenu();
            // ReadyChanged fires on both transitions, so the handler only flushes queued stats and
            // error reports when the runtime has just become ready.
            runtime.ReadyChanged += () => { if (!runtime.Ready) return;
                UsageStats.Flush();       // Anything recorded while it was restarting
                ErrorReport.Flush(); };   // And whatever is queued from earlier sessions
            // Not awaited: the constructor carries on, and readiness arrives later through
            // ReadyChanged.
            runtime.StartAsync();
        }
        else
        {
            // Checking in other apps goes through the extension's own JS, so without the runtime
            // there's no checking in other apps.
            AppLog.Line("The extension's files aren't in the app: no checking in other apps, no usage stats");
            // Marks the runtime as down for error reporting, then reports the missing runtime once
            // for this launch.
            ErrorReport.RuntimeDown();
            ErrorReport.Report("app_runtime", "start", "unavailable");
        }

        bool atLogin = args.Contains("--at-login", StringComparer.OrdinalIgnoreCase);
        // Runs before app_launched is recorded, so open_at_start already reflects a default turned
        // on for a fresh install.
        OpenAtStartByDefault();
        UsageStats.Record("app_launched", new JsonObject
        {
            ["at_login"] = atLogin,
            ["open_at_start"] = OpensAtStart,
        });
        // Either the stored setting or the --every-app flag turns checking on. StartEveryApp does
        // nothing without a runtime.
        if (settings.EveryApp || args.Contains("--every-app", StringComparer.OrdinalIgnoreCase))
            StartEveryApp();

        // Disabled items serve as plain labels. The heading is bolded by deriving a new font from
        // the item's own.
        var heading = new ToolStripMenuItem(ProductID.DisplayName) { Enabled = false };
        heading.Font = new Font(heading.Font, FontStyle.Bold);
        menu.Items.Add(heading);
        stateLine = new ToolStripMenuItem(Strings.L("safari_app_starting")) { Enabled = false };
        menu.Items.Add(stateLine);
        // Starts hidden with empty text. SetState fills it and shows it only while downloading,
        // and only when there is something to show.
        progressLine = new ToolStripMenuItem("") { Enabled = false, Visible = false };
        menu.Items.Add(progressLine);
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(new ToolStripMenuItem(Strings.L("safari_app_model_heading")) { Enabled = false });
        // The cast to long comes before the shift, so it is done in 64 bits: 16 << 30 =
        // 17,179,869,184 bytes for 16 GB, which would already overflow a 32-bit int at 2 GB.
        string memory = Strings.Bytes((long)Hardware.MemoryGB << 30);
        // With a discrete GPU, the line shows both system memory and GPU memory. The
        // null-forgiving Gpu! relies on Place being Discrete.
        menu.Items.Add(new ToolStripMenuItem(Hardware.Place == Place.Discrete
            ? Strings.L("windows_app_model_this_pc_gpu", memory, Strings.Bytes((long)Hardware.Gpu!.MemoryGB << 30))
            : Strings.L("windows_app_model_this_pc", memory)) { Enabled = false });
        // Only models this PC is offered get items. Each adds a checkable item tagged with the
        // model id and, below it, a disabled, indented line repeating the note that the tooltip
        // also shows.
        foreach (var model in Catalog.Models.Where(Hardware.Offers))
        {
            var item = new ToolStripMenuItem(Strings.L("safari_app_model_size", model.Name, Strings.Bytes(model.Bytes)))
            {
                Tag = model.Id,
                ToolTipText = ModelNote(model),
            };
            item.Click += (_, _) =>
            {
                // Recorded before ChooseModel runs, so "changed" compares against the model that
                // was current when the item was clicked.
                UsageStats.Record("app_model_clicked", new JsonObject
                {
                    ["model"] = model.Alias,
                    ["changed"] = model.Id != currentModel.Id,
                    ["recommended"] = model.Id == Hardware.Recommended.Id,
                });
                ChooseModel(model);
            };
            menu.Items.Add(item);
            modelItems.Add(item);
            menu.Items.Add(new ToolStripMenuItem(ModelNote(model)) { Enabled = false, Padding = new Padding(16, 0, 0, 0) });
        }
        // Shown only by the speed check when it steps down a size. ChooseModel hides it again.
        noticeItem = new ToolStripMenuItem("") { Enabled = false, Visible = false };
        menu.Items.Add(noticeItem);
        var recommended = Hardware.Recommended;
        // `recommended` is captured once here, so the item's text and its click both use the
        // recommendation made at startup.
        upgradeItem = new ToolStripMenuItem(Strings.L("windows_app_model_upgrade", recommended.Name, Strings.Bytes(recommended.Bytes)))
        {
            // Visible only while an upgrade offer from ChooseInitialModel stands and the current
            // model isn't already the recommended one.
            Visible = settings.UpgradeOffered && recommended.Id != currentModel.Id,
        };
        upgradeItem.Click += (_, _) =>
        {
            UsageStats.Record("app_model_upgrade_clicked", new JsonObject
            {
                ["model"] = recommended.Alias,
                ["from"] = currentModel.Alias,
                ["ram_gb"] = Hardware.MemoryGB,
            });
            ChooseModel(recommended);
        };
        menu.Items.Add(upgradeItem);
        menu.Items.Add(new ToolStripSeparator());

        // Hidden without a runtime, since checking in other apps needs the extension's JS. Its
        // checkmark is set in MenuOpening.
        everyAppItem = new ToolStripMenuItem(Strings.L("safari_app_every_app")) { Visible = runtime != null };
        everyAppItem.Click += (_, _) => ToggleEveryApp();
        menu.Items.Add(everyAppItem);
        // Starts hidden. RefreshQuickActionsItems shows it only while checking in other apps is
        // running.
        quickActionsItem = new ToolStripMenuItem(Strings.L("quick_actions_name")) { Visible = false };
        quickActionsItem.Click += (_, _) => ToggleQuickActions();
        menu.Items.Add(quickActionsItem);
        menu.Items.Add(new ToolStripSeparator());

        var site = new ToolStripMenuItem("writing-assistant.example ↗");
        // The site address comes from the localized strings, not from the label shown on the item.
        site.Click += (_, _) => { UsageStats.Record("app_website_clicked"); Open(Strings.L("safari_app_website_url")); };
        menu.Items.Add(site);

        var settingsMenu = new ToolStripMenuItem(Strings.L("safari_app_settings"));
        settingsMenu.DropDown.RightToLeft = menu.RightToLeft;
        // Only non-Store builds get the Open on System Start item, matching the null check on
        // startItem elsewhere.
        if (StorePackage.FamilyName == null)
        {
            startItem = new ToolStripMenuItem(Strings.L("safari_app_open_at_start"));
            startItem.Click += (_, _) => ToggleOpenAtStart();
            settingsMenu.DropDownItems.Add(startItem);
        }
        // The stats switch and its details item are hidden without a runtime, since stats are sent
        // through it.
        statsItem = new ToolStripMenuItem(Strings.L("settings_stats_heading")) { Visible = runtime != null };
        statsItem.Click += (_, _) => ToggleUsageStats();
        settingsMenu.DropDownItems.Add(statsItem);
        var statsDetails = new ToolStripMenuItem(Strings.L("settings_stats_details") + "…")
            { Visible = runtime != null, Padding = new Padding(16, 0, 0, 0) };
        statsDetails.Click += (_, _) => ShowUsageStatsInfo();
        settingsMenu.DropDownItems.Add(statsDetails);

        var log = new ToolStripMenuItem(Strings.L("safari_app_show_log"));
        log.Click += (_, _) => { UsageStats.Record("app_log_opened"); Open(Paths.Log); };
        settingsMenu.DropDownItems.Add(log);
        menu.Items.Add(settingsMenu);

        menu.Items.Add(new ToolStripSeparator());
        var quit = new ToolStripMenuItem(Strings.L("safari_app_quit", ProductID.DisplayName));
        // Recorded before Quit, since Quit ends the message loop.
        quit.Click += (_, _) => { UsageStats.Record("app_quit_clicked", new JsonObject { ["from"] = "menu_bar" }); Quit(); };
        menu.Items.Add(quit);

        menu.Items.Add(new ToolStripSeparator());
        var onDevice = new ToolStripMenuItem("🔒 " + Strings.L("safari_app_on_device") + " · " + Strings.L("windows_app_on_device_note")) { Enabled = false };
        // Drawn at 90% of the menu's font size, in the same font family.
        onDevice.Font = new Font(onDevice.Font.FontFamily, onDevice.Font.Size * 0.9f);
        menu.Items.Add(onDevice);

        // Each opening re-reads the state the items show
        menu.Opening += (_, _) => MenuOpening();
        // Sets the initial checkmark on the startup model before the menu is first shown.
        RefreshModelChecks();

        icon = LoadIcon();
        // Creating the icon with Visible = true puts it in the notification area right away. The
        // menu opens on a right click through ContextMenuStrip.
        tray = new NotifyIcon
        {
            Icon = icon,
            Text = ProductID.DisplayName,
            ContextMenuStrip = menu,
            Visible = true,
        };
        // A left click opens the same menu the rest of the app uses
        tray.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) ShowMenu(); };

        // The timer fires on the UI thread. CheckHealth exits early unless the server is running,
        // so ticks after a stop do nothing.
        health.Tick += async (_, _) => await CheckHealth();
        server.Exited += ServerStopped;

        // Requests from the extension are answered by AnswerStatusRequest, which reads the same
        // state fields as the tray.
        status = new StatusServer(AnswerStatusRequest);
        status.Start();

        // A second copy of the app was started: bring this one's menu forward
        ThreadPool.RegisterWaitForSingleObject(openRequests, (_, _) => ui.Post(_ => ShowMenu(), null), null, Timeout.Infinite, false);

        // Called last, so SetState finds the tray and the menu items already built.
        StartModel();
    }

    // MARK: - Models

    void StartModel()
    {
        // Bumped before the downloader is cancelled, so that download's pending result is
        // discarded by the check after its await, instead of changing state or retrying.
        generation++;
        downloader?.Cancel();
        downloader = null;
        retryDelay = 5;
        sourceIndex = 0;
        failedSources.Clear();
        // Any running server and its health polling stop before a new download or load begins, and
        // the source and backoff bookkeeping is reset for a fresh run.
        server.Stop();
        health.Stop();

        // Unsupported hardware ends in Failed with a warning box. Nothing is downloaded or
        // started.
        if (Hardware.Unsupported)
        {
            SetState(ModelState.Failed, Strings.L("windows_app_unsupported"));
            AppLog.Line($"This PC can't run the model: {Hardware.MemoryGB} GB, AVX2 {Hardware.HasAvx2}");
            MessageBox.Show(Strings.L("windows_app_unsupported_text"), Strings.L("windows_app_unsupported"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                Strings.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);
            return;
        }

        var model = currentModel;
        // A model file already on disk goes straight to the server and skips the download
        // entirely.
        string? local = Catalog.LocalFile(model);
        if (local != null) { StartServer(local); return; }
        // Without room on the disk the run stops in Failed after the warning, with no download
        // attempt.
        if (!Catalog.FitsOnDisk(model))
        {
            ShowDiskFull(model);
            SetState(ModelState.Failed);
            return;
        }

        // Progress is reset before the first SetState, so the menu shows no stale bytes from an
        // earlier model.
        received = total = 0;
        paused = false;
        downloadStarted = null;
        SetState(ModelState.Downloading);
        // Fire and forget: Download carries this generation and drops its results once a newer run
        // has started.
        _ = Download(model, generation);
    }

    /// <summary>
    /// Runs one attempt from model.Sources[sourceIndex], then handles the outcome. A Retry or a
    /// switched Failed awaits a delay and calls itself again with the same run number. Every step
    /// after an await checks `run` against `generation` first.
    /// </summary>
    async Task Download(ModelChoice model, int run)
    {
        var sources = model.Sources;
        var remote = sources[sourceIndex];
        var download = new ModelDownloader(remote, model.Destination, model.Sha256);
        // A download that resumes from bytes already on disk counts as a resume
        downloadStarted ??= (DateTime.UtcNow, download.Received > 0);
        // Stats name the source only as hf, for hosts whose name contains huggingface, or r2 for
        // any other host.
        string source = remote.Host.Contains("huggingface", StringComparison.OrdinalIgnoreCase) ? "hf" : "r2";
        AppLog.Line($"Downloading {remote} to {model.Destination} (have {download.Received} bytes)");
        // Progress from a superseded run is dropped. A live update also clears `paused`, so a
        // resumed download shows bytes again instead of the paused text.
        download.Progress = (got, of) =>
        {
            if (run != generation) return;
            received = got; total = of; paused = false;
            SetState(ModelState.Downloading);
        };
        // Kept in the field so StartModel and Dispose can cancel it. It is cleared again once the
        // result arrives.
        downloader = download;
        var (outcome, message, kind) = await download.Run();
        if (run != generation) return;
        downloader = null;

        switch (outcome)
        {
            case DownloadOutcome.Done:
                AppLog.Line($"Downloaded {Path.GetFileName(model.Destination)}");
                var stats = new JsonObject
                {
                    ["model"] = model.Alias,
                    ["source"] = source,
                    ["switched_source"] = failedSources.Count > 0,
                };
                if (downloadStarted is { } started)
                {
                    // Rounded so the log isn't a download fingerprint
                    stats["download_ms"] = (long)Math.Round((DateTime.UtcNow - started.Started).TotalMilliseconds / 100) * 100;
                    stats["resumed"] = started.Resumed;
                }
                downloadStarted = null;
                UsageStats.Record("app_model_downloaded", stats);
                // A finished download goes straight into starting the server on the downloaded
                // file.
                StartServer(model.Destination);
                break;
            // A Retry doesn't mark the source as failed, so it stays in the rotation.
            case DownloadOutcome.Retry:
                // The next attempt moves on to another source that hasn't failed, and the backoff
                // doubles up to a minute
                if (kind != "offline")    // No connection found: nothing more to say about that
                    ErrorReport.Report("app_download", "download", kind, new JsonObject
                    {
                        ["model"] = model.Alias, ["source"] = source, ["recovered"] = true,
                        }, message);
                // The result is ignored here. If every other source has failed, the current one is
                // picked again, so the retry stays where it was.
                SwitchSource(sources.Length);
                // The logged delay is the current one. It doubles only after the wait below.
                AppLog.Line($"Download paused ({message}), trying again in {retryDelay} s from {sources[sourceIndex].Host}");
                received = download.Received;
                total = download.Total;
                // While waiting, the menu and status JSON show a paused download with the bytes
                // already on disk.
                paused = true;
                SetState(ModelState.Downloading);
                await Task.Delay(TimeSpan.FromSeconds(retryDelay));
                retryDelay = Math.Min(retryDelay * 2, 60);
                // After the wait, the attempt only continues if no newer run started meanwhile.
                if (run == generation) await Download(model, run);
                break;
            case DownloadOutcome.Failed:
                // A Failed source is excluded for the rest of this run, so SwitchSource can't land
                // on it again.
                failedSources.Add(sourceIndex);
                AppLog.Line($"Download failed from {remote.Host}: {message}");
                bool switched = SwitchSource(sources.Length);
                // A checksum mismatch is reported under the verify stage and anything else under
                // download. "Recovered" says whether another source is left to try.
                ErrorReport.Report("app_download", kind == "sha_mismatch" ? "verify" : "download", kind, new JsonObject
                {
                    ["model"] = model.Alias, ["source"] = source, ["recovered"] = switched,
                }, message);
                if (switched)
                {
                    AppLog.Line($"Trying {sources[sourceIndex].Host} instead");
                    // One second before trying the next source, then the same generation check as
                    // for retries.
                    await Task.Delay(1000);
                    if (run == generation) await Download(model, run);
                }
                else SetState(ModelState.Failed);
                break;
        }
    }

    /// <summary>Advances to the next source that hasn't failed yet.</summary>
    bool SwitchSource(int count)
    {
        // Tries each later index in turn, wrapping around. For count 3, sourceIndex 1 and failed
        // {2}: step 1 gives 2, which has failed, and step 2 gives 0, which is chosen. At step ==
        // count it comes back to the current index, so that index is kept when it hasn't failed.
        for (int step = 1; step <= count; step++)
        {
            int next = (sourceIndex + step) % count;
            if (failedSources.Contains(next)) continue;
            sourceIndex = next;
            return true;
        }
        return false;
    }

    void StartServer(string file)
    {
        // Reset for each start, so ServerStopped counts a stop as a load failure until a health
        // check has answered 200.
        answered = false;
        // If llama-server won't start at all, the state goes straight to Failed, with no health
        // polling.
        if (server.Start(file, currentModel.Alias))
        {
            SetState(ModelState.Loading);
            health.Start();
        }
        else SetState(ModelState.Failed);
    }

    async Task CheckHealth()
    {
        if (!server.Running) return;
        // The server may stop during this await, hence the second Running check below.
        int code = await LlamaServer.Health();
        if (!server.Running) return;          // Stopped while the check was in flight

        // llama-server's /health (https://github.com/ggml-org/llama.cpp/blob/master/tools/server/README.md#get-health):
        // 200 once the model is loaded, 503 while it is still being loaded
        if (code == 200)
        {
            // True only on the transition into Ready, so the log line and the speed check happen
            // once per load, not on every 5 s poll.
            bool first = state != ModelState.Ready;
            if (first) AppLog.Line($"{currentModel.Name} is ready" + (server.OnGpu ? $" on {Hardware.Gpu?.Name}" : " on the processor"));
            answered = true;
            SetState(ModelState.Ready);
            health.Interval = 5_000;
            // Not awaited. The speed check runs alongside further health polls.
            if (first) _ = RunSpeedCheckIfPending();
        }
        else if (code == 503) SetState(ModelState.Loading);
        // Anything else: llama-server still starting, keep polling
    }

    /// <summary>
    /// Clears the upgrade offer, the pending speed check and the notice before the same-model
    /// check, so choosing the current model again still dismisses them. A model without disk room
    /// shows the warning and leaves the current model running.
    /// </summary>
    void ChooseModel(ModelChoice model)
    {
        settings.UpgradeOffered = false;
        settings.SpeedCheckPending = false;
        upgradeItem.Visible = false;
        noticeItem.Visible = false;
        settings.Save();
        if (model.Id == currentModel.Id) return;
        if (!Catalog.FitsOnDisk(model))
        {
            ShowDiskFull(model);
            return;
        }
        SwitchModel(model);
    }

    /// <summary>
    /// Used by a menu choice, by an extension request and by the speed check's step-down. It
    /// persists the new choice, puts health polling back at 1 s, moves the checkmark and restarts
    /// the whole download-or-load cycle through StartModel.
    /// </summary>
    void SwitchModel(ModelChoice model)
    {
        AppLog.Line("Switching to " + model.Name);
        currentModel = model;
        settings.Model = model.Id;
        settings.Save();
        health.Interval = 1000;
        RefreshModelChecks();
        StartModel();
    }

    /// <summary>
    /// The model for this run. The choice is stored, but when it isn't available on this PC it
    /// falls back to what has been downloaded, then to what this PC can run.
    /// </summary>
    ModelChoice ChooseInitialModel()
    {
        // A stored model this PC is offered is kept as is, with no other checks.
        var stored = Catalog.Find(settings.Model);
        if (stored != null && Hardware.Offers(stored)) return stored;

        // An install that already has a model downloaded isn't new: Open on System Start isn't
        // turned on for it by default
        settings.OpenAtStartDefaultApplied |= Catalog.Models.Any(Catalog.IsDownloaded);

        // A stored id that this PC isn't offered skips the branch below, because settings.Model
        // isn't null, and goes on to a fresh pick.
        var recommended = Hardware.Recommended;

        // No stored choice, but a model downloaded before: keep it, and offer the recommended one
        // when it's bigger
        if (settings.Model == null
            && Catalog.Models.LastOrDefault(m => Hardware.Offers(m) && Catalog.IsDownloaded(m)) is { } used)
        {
            // Of the offered models already downloaded, the last one in catalog order is kept. An
            // upgrade is offered only when the recommended model's tier is higher than its tier.
            settings.Model = used.Id;
            settings.UpgradeOffered = recommended.Tier > used.Tier;
            AppLog.Line($"Keeping {used.Name}, downloaded before{(settings.UpgradeOffered ? $"; offering {recommended.Name}" : "")}");
            settings.Save();
            return used;
        }

        // Picks the last catalog model that is offered, isn't an alternative, isn't above the
        // recommended tier and fits on the disk. If none fits, it falls back to the recommended
        // one, which StartModel then reports as a full disk.
        var picked = Catalog.Models
            .LastOrDefault(m => Hardware.Offers(m) && !m.Alternative && m.Tier <= recommended.Tier && Catalog.FitsOnDisk(m))
            ?? recommended;
        AppLog.Line($"Picked {picked.Name}{(picked.Id == recommended.Id ? "" : $" (room on the disk for it, not {recommended.Name})")}");
        settings.Model = picked.Id;
        // Only an automatic pick gets a speed check once the model first answers.
        settings.SpeedCheckPending = true;
        settings.Save();
        UsageStats.Record("app_model_auto_picked", new JsonObject
        {
            ["model"] = picked.Alias,
            ["ram_gb"] = Hardware.MemoryGB,
            ["recommended"] = picked.Id == recommended.Id,
            ["gpu"] = Hardware.Place == Place.Discrete,
        });
        return picked;
    }

    /// <summary>
    /// Handles llama-server exiting. After the error report, a GPU load failure falls back to the
    /// processor and starts over, and any other stop leaves the state Failed.
    /// </summary>
    void ServerStopped(int code)
    {
        // A stop before the model has answered even once is a load failure whatever the code and
        // whatever the device; one after, however it ended, is a crash
        ErrorReport.Report("app_server", answered ? "exit" : "load", ErrorReport.ExitCode(code), new JsonObject
        {
            ["model"] = currentModel.Alias,
            ["ram_gb"] = Hardware.MemoryGB,
            ["place"] = Hardware.Place.ToString().ToLowerInvariant(),
            ["gpu_vendor"] = Hardware.Gpu != null ? ErrorReport.Vendor(Hardware.Gpu.Name) : "none",
            ["recovered"] = server.OnGpu && !answered && Hardware.Gpu != null,
        });
        // A server on the GPU that stops before it has answered even once starts the run over,
        // on the processor.
        if (server.OnGpu && !answered && Hardware.Gpu is { } gpu)
        {
            AppLog.Line($"llama-server stopped on {gpu.Name} before it answered: using the processor");
            // The failed GPU's name is stored. Hardware.Detect receives it at the next launch, and
            // DropGpu stops using it for this run.
            settings.GpuFailed = gpu.Name;
            settings.Save();
            Hardware.DropGpu();
            // StartModel bumps the generation and starts the model again, now without the GPU.
            StartModel();
        }
        else SetState(ModelState.Failed);
    }

    /// <summary>
    /// Whether the speed check is running. The check sends a sample of sentences to the model
    /// that has been picked, and steps down a size if they come back slow on this device.
    /// </summary>
    bool speedCheckRunning;

    /// <summary>
    /// One shared client for the check. The 180 s timeout leaves room for a slow processor to
    /// answer all ten sentences, and running past it surfaces as the caught TaskCanceledException.
    /// </summary>
    static readonly HttpClient SpeedCheckHttp = new() { Timeout = TimeSpan.FromSeconds(180) };

    /// <summary>
    /// The elapsed time is divided by the number of sentences here, so adding or removing a
    /// sentence changes the per-sentence figure.
    /// </summary>
    static readonly string[] SpeedCheckSentences =
    [
        "She dont like coffee in the morning.",
        "We was late for the meeting yesterday.",
        "The report have three main sections.",
        "He go to the gym every days.",
        "Their going to send the files tomorrow.",
        "I has finished the presentation already.",
        "The children plays in the garden after school.",
        "Can you borrow me your charger?",
        "She is more taller than her brother.",
        "Ich habe gestern nach Berlin gefahren.",
    ];

    async Task RunSpeedCheckIfPending()
    {
        // Runs only while a check is pending, and only one at a time.
        if (!settings.SpeedCheckPending || speedCheckRunning) return;
        speedCheckRunning = true;
        // Captured so the result is thrown away if the model changes while the request is out.
        var model = currentModel;
        // Lines come out as "1. She dont like…" through "10. Ich habe…", to match the numbered
        // format the system message asks for.
        string numbered = string.Join("\n",
            SpeedCheckSentences.Select((sentence, i) => $"{i + 1}. {sentence}"));
        // Temperature 0 and a cap of 400 tokens keep the run comparable between devices.
        string body = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["model"] = model.Alias,
            ["temperature"] = 0,
            ["max_tokens"] = 400,
            ["messages"] = new[]
            {
                new Dictionary<string, string> { ["role"] = "system", ["content"] = "Correct the grammar and spelling of each numbered sentence. Answer with the corrected sentences only, numbered the same way." },
                new Dictionary<string, string> { ["role"] = "user", ["content"] = numbered },
            },
        });
        // The timing covers the whole request, including sending and waiting for the full reply.
        var watch = Stopwatch.StartNew();
        bool ok = false;
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await SpeedCheckHttp.PostAsync($"http://127.0.0.1:{LlamaServer.Port}/v1/chat/completions", content);
            // Only the status code is used. The corrected text isn't read.
            ok = response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            AppLog.Line($"Speed check failed: {e.Message}");
        }
        // Cleared whether the request succeeded or not, so a later first-ready transition can try
        // again while the check is still pending.
        speedCheckRunning = false;
        // For example, 25 s for the ten sentences gives 2.5 s per sentence.
        double secondsPerSentence = watch.Elapsed.TotalSeconds / SpeedCheckSentences.Length;
        // The speed check was already spent elsewhere (the same model chosen again, or a switch
        // from this menu while the check was running)
        if (!ok || model.Id != currentModel.Id || !settings.SpeedCheckPending) return;
        // Cleared before deciding, so a model that passes is never checked again.
        settings.SpeedCheckPending = false;
        var smaller = Hardware.Smaller(model);
        // Steps down only when it is slower than Hardware.SpeedLimit and a smaller model exists.
        // With a limit of 2 s, 2.5 s steps down, while the smallest model stays put however slow
        // it is.
        bool stepDown = secondsPerSentence > Hardware.SpeedLimit && smaller != null;
        AppLog.Line($"Speed check: {model.Name} took {secondsPerSentence:0.0} s per sentence on {(server.OnGpu ? Hardware.Gpu?.Name : "the processor")} (limit {Hardware.SpeedLimit:0} s){(stepDown ? ", switching to " + smaller!.Name : "")}");
        // Passing saves the cleared flag.
        if (!stepDown) { settings.Save(); return; }
        // Set again so the smaller model is checked too when it first becomes ready. SwitchModel
        // saves settings, so this persists, and the chain stops at a model that passes or has
        // nothing smaller.
        settings.SpeedCheckPending = true;
        // The notice stays in the menu until the user chooses a model.
        noticeItem.Text = Strings.L("windows_app_model_stepped_down", smaller!.Name);
        noticeItem.Visible = true;
        SwitchModel(smaller!);
    }

    void ShowDiskFull(ModelChoice model)
    {
        AppLog.Line($"Not enough free space for {model.Name}: {Hardware.FreeBytes()} bytes free");
        // The size the message asks for is the model's bytes plus 2,000,000,000.
        MessageBox.Show(
            Strings.L("safari_app_disk_full_text", model.Name, Strings.Bytes(model.Bytes + 2_000_000_000)),
            Strings.L("safari_app_disk_full_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button1,
            Strings.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);
    }

    // MARK: - The extension's local server

    (int Status, byte[] Body) AnswerStatusRequest(StatusRequest request)
    {
        // Routes on method and path together. GET / and GET /status return the same status JSON.
        // Only POST /model changes anything, and it checks the origin first.
        switch ((request.Method, request.Path))
        {
            case ("GET", "/status") or ("GET", "/"):
                return (200, StatusJson());
            case ("GET", "/models"):
                return (200, ModelsJson());
            case ("POST", "/model"):
                // A POST from any origin StatusServer.FromExtension doesn't accept gets 403 with
                // an empty object.
                if (!StatusServer.FromExtension(request.Origin)) return (403, "{}"u8.ToArray());
                string? id = null;
                // Unparsable JSON, or an id that isn't a string (for example {"id": 5}, where
                // GetValue<string> throws InvalidOperationException), leaves id null, which ends
                // in 400 below.
                try { id = JsonNode.Parse(request.Body)?["id"]?.GetValue<string>(); }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { }
                var model = Catalog.Find(id);
                if (model == null || !Hardware.Offers(model)) return (400, "{}"u8.ToArray());
                if (!Catalog.FitsOnDisk(model))
                {
                    // The warning box is posted to the UI thread, and the HTTP answer returns 507
                    // without waiting for it.
                    ui.Post(_ => ShowDiskFull(model), null);
                    return (507, "{}"u8.ToArray());        // InsufficientStorage
                }
                // ChooseModel runs before the reply is built, so the reply already shows the new
                // model's state, for example downloading for a model that isn't on disk.
                ChooseModel(model);
                return (200, StatusJson());
            default:
                return (404, "{}"u8.ToArray());
        }
    }

    byte[] ModelsJson()
    {
        var recommended = Hardware.Recommended;
        // "fit" gives "recommended" precedence over "heavy". Heavy means a tier above what
        // Hardware.Tier allows. The query is only run by ToList below.
        var list = Catalog.Models.Where(Hardware.Offers).Select(model => new Dictionary<string, object>
        {
            ["id"] = model.Id,
            ["name"] = model.Name,
            ["bytes"] = model.Bytes,
            ["note"] = model.NoteKey,
            ["fit"] = model.Id == recommended.Id ? "recommended" : model.Tier > Hardware.Tier ? "heavy" : "ok",
            ["downloaded"] = Catalog.IsDownloaded(model),
        });
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["models"] = list.ToList(),
            ["current"] = currentModel.Id,
            ["memoryGB"] = Hardware.MemoryGB,
        });
    }

    /// <summary>Status objects are built by hand, so the key order stays fixed.</summary>
    byte[] StatusJson()
    {
        // The model name goes in first, then the state. Byte counts and the paused flag are only
        // added while downloading.
        var body = new Dictionary<string, object> { ["model"] = currentModel.Name };
        body["state"] = state switch
        {
            ModelState.Starting => "starting",
            ModelState.Downloading => "downloading",
            ModelState.Loading => "loading",
            ModelState.Ready => "ready",
            _ => "failed",
        };
        if (state == ModelState.Downloading)
        {
            body["received"] = received;
            body["total"] = total;
            body["paused"] = paused;
        }
        return JsonSerializer.SerializeToUtf8Bytes(body);
    }

    // MARK: - Menu and state

    void SetState(ModelState next, string? custom = null)
    {
        // Sets the state field, the menu's state line, the progress line and the tooltip in one
        // place. A custom text replaces the default wording for any state.
        state = next;
        var name = currentModel.Name;
        string text = custom ?? next switch
        {
            ModelState.Starting => Strings.L("safari_app_starting"),
            ModelState.Downloading => Strings.L("safari_app_downloading", name),
            ModelState.Loading => Strings.L("safari_app_loading_model", name),
            ModelState.Ready => Strings.L("safari_app_ready", name),
            _ => Strings.L("safari_app_failed"),
        };
        stateLine.Text = text;
        if (next == ModelState.Downloading)
        {
            // The progress line needs a known total: with received 1.5 GB of total 3 GB it shows
            // 50%. With total 0 the text is empty and the line is hidden, so nothing is divided by
            // zero.
            progressLine.Text = paused ? Strings.L("windows_app_download_paused")
                : total > 0
                    ? Strings.L("safari_app_download_progress", Strings.Bytes(received), Strings.Bytes(total), Strings.Percent((double)received / total))
                    : "";
            progressLine.Visible = progressLine.Text.Length > 0;
        }
        else progressLine.Visible = false;
        // The tooltip follows the state, so the percentage shows on hover; it can't update while shown
        string tip = next == ModelState.Downloading && total > 0 && !paused
            ? $"{text} {Strings.Percent((double)received / total)}"
            : text;
        // NotifyIcon.Text throws on more than 63 characters (.NET Framework and Mono), so long
        // translated texts are cut.
        if (tray != null) tray.Text = tip.Length > 63 ? tip[..63] : tip;
    }

    string ModelNote(ModelChoice model)
    {
        string note = Strings.L(model.NoteKey);
        // The recommended model's note wins over the heavy one.
        if (model.Id == Hardware.Recommended.Id) return Strings.L("windows_app_model_recommended", note);
        if (model.Tier > Hardware.Tier) return Strings.L("windows_app_model_heavy", note);
        return note;
    }

    void RefreshModelChecks()
    {
        foreach (var item in modelItems)
            item.Checked = (string?)item.Tag == currentModel.Id;
    }

    // MARK: - Check in other apps

    void StartEveryApp()
    {
        // Does nothing when already running or without a runtime, so repeated calls never create
        // two checkers.
        if (everyApp != null || runtime == null) return;
        everyApp = new EveryAppChecker(runtime, testAnswers);
    }

    void StopEveryApp()
    {
        everyApp?.Dispose();
        everyApp = null;
    }

    void ToggleEveryApp()
    {
        // The new value comes from whether a checker exists, not from settings, so the menu and
        // the saved setting can't disagree after a toggle.
        bool nowOn = everyApp == null;
        settings.EveryApp = nowOn;
        settings.Save();
        if (nowOn) StartEveryApp(); else StopEveryApp();
        AppLog.Line($"Checking in other apps turned {(nowOn ? "on" : "off")}");
        UsageStats.Record("app_every_app_toggled", new JsonObject { ["enabled"] = nowOn });
    }

    /// <summary>The extension's own Quick Actions settings: whether they're on, and which sites
    /// they've been switched off for. Re-read from the runtime's storage per caller rather than
    /// cached; the default is on.</summary>
    (bool Enabled, List<string> OffHosts) QuickActionsSettings()
    {
        var storage = runtime?.LatestStorage ?? new JsonObject();
        // Quick Actions are on unless the stored value is an actual boolean false. A missing key,
        // or one that isn't a bool, counts as on.
        bool enabled = storage["quickActionsEnabled"] is not JsonValue v || !v.TryGetValue(out bool parsed) || parsed;
        var hosts = storage["quickActionsOffHosts"] as JsonArray ?? new JsonArray();
        // Entries that aren't strings are dropped from the list of sites.
        List<string> off = [.. hosts.Select(n => n is JsonValue x && x.TryGetValue(out string? s) ? s : null).OfType<string>()];
        return (enabled, off);
    }

    /// <summary>Shows the Quick Actions toggle while checking in other apps, and below it one item
    /// per site it has been switched off for, which turns it back on there.</summary>
    void RefreshQuickActionsItems()
    {
        // Every earlier per-site item is removed and disposed first, so reopening the menu never
        // duplicates them.
        foreach (var old in quickActionsAppItems) { menu.Items.Remove(old); old.Dispose(); }
        quickActionsAppItems.Clear();

        bool visible = everyApp != null && runtime != null;
        quickActionsItem.Visible = visible;
        if (!visible) return;

        var (enabled, offHosts) = QuickActionsSettings();
        quickActionsItem.Checked = enabled;
        // The per-site items only matter while Quick Actions are on
        if (!enabled) return;

        // Per-site items go directly under the toggle, sorted by the current culture, ignoring
        // case.
        int at = menu.Items.IndexOf(quickActionsItem) + 1;
        foreach (string app in offHosts.Order(StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ToolStripMenuItem(Strings.L("settings_quick_actions_site_restore", app))
                { Padding = new Padding(16, 0, 0, 0) };
            item.Click += (_, _) =>
            {
                // Re-reads the list when clicked and writes it back without this site, so changes
                // made since the menu was built are kept. The item itself goes away at the next
                // opening.
                runtime!.SetStorage(new JsonObject
                {
                    ["quickActionsOffHosts"] = new JsonArray(QuickActionsSettings().OffHosts.Where(d => d != app).Select(e => (JsonNode)e).ToArray()),
                });
                UsageStats.Record("app_quick_actions_app_restored");
            };
            menu.Items.Insert(at++, item);
            quickActionsAppItems.Add(item);
        }
    }

    void ToggleQuickActions()
    {
        // Flips whatever the runtime's storage currently holds, not the checkmark.
        bool on = !QuickActionsSettings().Enabled;
        runtime?.SetStorage(new JsonObject { ["quickActionsEnabled"] = on });
        UsageStats.Record("app_quick_actions_toggled", new JsonObject { ["enabled"] = on });
    }

    void MenuOpening()
    {
        // The checkmarks are read from the live checker, from the registry through OpensAtStart,
        // and from settings.
        everyAppItem.Checked = everyApp != null;
        if (startItem != null) startItem.Checked = OpensAtStart;
        statsItem.Checked = settings.UsageStats;
        // The first menu opening counts as having shown the usage-stats notice. It is saved here
        // and mirrored into the extension's storage.
        if (!settings.UsageStatsNoticeShown)
        {
            settings.UsageStatsNoticeShown = true;
            settings.Save();
            // The extension keeps its own note that the notice has been shown
            runtime?.SetStorage(new JsonObject { ["usageStatsNoticeShown"] = true });
        }
        // Rebuilt on every opening, so Quick Actions changes made in the extension show up.
        RefreshQuickActionsItems();
        UsageStats.Record("app_menu_opened", new JsonObject { ["open_at_start"] = OpensAtStart });
    }

    void ToggleUsageStats()
    {
        // Flips the saved switch, updates the checkmark and copies the new value into the
        // extension's storage.
        bool on = !settings.UsageStats;
        settings.UsageStats = on;
        settings.Save();
        statsItem.Checked = on;
        // The extension keeps its own copy of the switch
        runtime?.SetStorage(new JsonObject { ["usageStatsEnabled"] = on });
    }

    void ShowUsageStatsInfo()
    {
        UsageStats.Record("app_stats_info_opened");
        string text = string.Join("\n", [
            Strings.L("settings_stats_lead"),
            Strings.L("settings_stats_text"),
            "",
            "✕  " + Strings.L("settings_stats_never", Strings.L("settings_stats_never_label")),
            "✕  " + Strings.L("settings_stats_no_account", Strings.L("settings_stats_no_account_label")),
            "",
            "✓  " + Strings.L("settings_stats_sent_features"),
            "✓  " + Strings.L("windows_app_stats_sent_app"),
            "✓  " + Strings.L("windows_app_stats_sent_other"),
            "",
            Strings.L("settings_stats_anonymous"),
        ]);
        // Modal. Afterwards, a changed switch flips the setting exactly once through
        // ToggleUsageStats.
        using var dialog = new UsageStatsDialog(Strings.L("settings_stats_heading"), text, settings.UsageStats,
            Strings.L("safari_app_stats_done"), Strings.L("settings_footer_privacy"));
        dialog.ShowDialog();
        if (dialog.Switch != settings.UsageStats) ToggleUsageStats();
        if (dialog.PrivacyClicked)
        {
            UsageStats.Record("app_website_clicked", new JsonObject { ["page"] = "privacy" });
            string websiteUrl = Strings.L("safari_app_website_url");
            string privacyUrl = websiteUrl.StartsWith("https://", StringComparison.Ordinal) ? websiteUrl : "https://writing-assistant.example/";
            Open(privacyUrl + "privacy/");
        }
    }

    /// <summary>
    /// The quoted executable path plus --at-login. The constructor reads that flag for
    /// app_launched's at_login.
    /// </summary>
    static string RunCommand => $"\"{Environment.ProcessPath ?? Application.ExecutablePath}\" --at-login";

    /// True when this product's logon entry value exists, or in the Store build (MSIX) where
    /// Windows manages that entry itself.
    bool OpensAtStart
    {
        get
        {
            // The Store build always counts as opening at start. Outside it, a missing key or a
            // registry error counts as off.
            if (StorePackage.FamilyName != null) return true;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(RunValue) is string;      // Any string counts: a different install folder wrote this, not another app
            } catch (Exception e) when (e is IOException or System.Security.SecurityException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// Creates or removes this product's own Run value only, so another install's logon entry is
    /// never touched. Returns whether the registry accepted it.
    bool SetOpenAtStart(bool on)
    {
        try
        {
            // CreateSubKey opens the Run key, creating it if needed. A missing value on removal
            // isn't an error. Any registry error is logged and returns false.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(RunValue, RunCommand);
            else key.DeleteValue(RunValue, throwOnMissingValue: false);
            return true;
        } catch (Exception e) when (e is IOException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            AppLog.Line($"Couldn't change Open on System Start: {e.Message}");
            return false;
        }
    }

    /// A fresh install turns Open on System Start on once. Skipped when the Microsoft Store's own
    /// logon task is in charge.
    void OpenAtStartByDefault()
    {
        // Runs once per install. After that it only rewrites an entry that already exists, so a
        // user who turned it off stays off.
        if (StorePackage.FamilyName != null) return;
        if (!settings.OpenAtStartDefaultApplied)
        {
            settings.OpenAtStartDefaultApplied = true;
            settings.Save();
            if (SetOpenAtStart(true)) AppLog.Line("Open on System Start turned on (new install)");
        }
        else if (OpensAtStart)
            SetOpenAtStart(true);     // Keep the registry value pointing at this copy when it has moved
    }

    void ToggleOpenAtStart()
    {
        // The event records OpensAtStart re-read from the registry, so a failed write is recorded
        // as the actual state.
        bool on = !OpensAtStart;
        SetOpenAtStart(on);
        UsageStats.Record("app_open_at_start_toggled", new JsonObject { ["enabled"] = OpensAtStart });
    }

    void ShowMenu()
    {
        // No public API opens a NotifyIcon's menu from code
        typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.Invoke(tray, null);
    }

    // MARK: - Helpers

    static void Open(string target)
    {
        // Shell execution opens both website addresses and the log file with their default
        // handlers. The Process object is disposed right away. Failures are only logged.
        try { using var p = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Line($"Couldn't open {target}: {e.Message}");
        }
    }

    /// <summary>The tray icon, from the application folder.</summary>
    static Icon LoadIcon()
    {
        string png = Path.Combine(AppContext.BaseDirectory, "icon.png");
        // Without icon.png beside the executable, the standard application icon is used.
        if (!File.Exists(png)) return SystemIcons.Application;
        using var bitmap = new Bitmap(png);
        // The icon is made from the bitmap's HICON, so it outlives the bitmap disposed at the end
        // of this block.
        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>Lets the browser extension start or wake Private Writing Assistant by URL.</summary>
    static void RegisterLinkScheme()
    {
        try
        {
            string exe = Environment.ProcessPath ?? Application.ExecutablePath;
            // The empty "URL Protocol" value and the "URL:" default value mark the key as a URL
            // scheme for Windows. The command passes the whole link as one quoted argument, which
            // arrives in args.
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + LinkScheme.Name);
            root.SetValue("", "URL:" + ProductID.DisplayName);
            root.SetValue("URL Protocol", "");
            // The first icon in the executable is shown for the scheme.
            using (var icon = root.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
            using var open = root.CreateSubKey(@"shell\open\command");
            open.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            AppLog.Line($"Couldn't register {LinkScheme.Name}://: {e.Message}");
        }
    }

    void Quit()
    {
        AppLog.Line("Quit");
        // Ends this context's message loop.
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Bumped first, so any download callback or retry still in flight sees a stale run and
            // stops.
            generation++;
            probe?.Dispose();
            everyApp?.Dispose();
            runtime?.Dispose();
            downloader?.Cancel();
            health.Dispose();
            status.Dispose();
            server.Dispose();
            // Hidden before disposal, so the icon leaves the notification area as the app exits.
            tray.Visible = false;
            tray.Dispose();
            menu.Dispose();
            openRequests.Dispose();
        }
        base.Dispose(disposing);
    }
}
