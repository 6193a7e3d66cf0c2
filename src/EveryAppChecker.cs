/*
 * Checks the text of whichever field has focus in another desktop app, using the extension
 * runtime's store and a message port. The fields are reported by EveryAppEngine. Field changes,
 * settle-timer ticks, port answers, panel actions and write results each wait on one semaphore
 * before touching the shared state (field, text, suggestions, panel view), so these steps never
 * interleave. A field change sends its text to the store and restarts the settle timer. When the
 * timer fires, Ask gets the items to check and posts them on the port. Answers go back into the
 * store, and Rebuild reads the built suggestions, asks the engine for underline boxes and redraws.
 * The boxes return through OnBoxes and feed Draw, which places underlines, badges and the card or
 * list panel; fixes chosen in the panel are written by the engine and reported back to OnWritten.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace PrivateWritingAssistant;

/// <summary>Checks the text of the focused field in any app: once typing pauses the
/// extension's store is asked what to check, the suggestions are underlined, and a
/// badge per field or per page opens a list, while a card shows one suggestion to
/// apply or dismiss.</summary>
internal sealed class EveryAppChecker : IDisposable
{
    private static void Log(string line) => AppLog.Line("[every-app] " + line);

    private readonly ExtensionRuntime runtime;
    private readonly EveryAppEngine engine;
    private readonly UnderlineWindow underlines = new();
    private readonly BadgeWindow badge = new();
    private readonly OverlayPanel panel = new();
    private QuickActions? quick;
    /// <summary>
    /// True while quick actions' pill is up: caret cards are not opened, hovering is ignored, and a
    /// card already open is closed when the pill appears.
    /// </summary>
    private bool pillUp;
    /// <summary>
    /// Token of the last field that badge_shown was tracked for, so the event goes out once per
    /// field token.
    /// </summary>
    private string badgeShownFor = "";
    /// <summary>
    /// Milliseconds the settle timer waits after a change in a field that was already being
    /// checked; FirstLook is the shorter wait for the first text of a newly entered field.
    /// </summary>
    private const int TypingPause = 900;
    private const int FirstLook = 250;
    /// <summary>
    /// Polls the cursor every 60 ms so hovering over an underline can open a card.
    /// </summary>
    private readonly System.Windows.Forms.Timer pointer = new() { Interval = 60 };
    /// <summary>
    /// One-shot timer: its Tick stops it before calling Ask, and while it is enabled the badges
    /// show the checking look.
    /// </summary>
    private readonly System.Windows.Forms.Timer settle = new();
    /// <summary>
    /// Holds one at a time; every async handler waits on it, so store calls and state changes from
    /// different events run in turn.
    /// </summary>
    private readonly SemaphoreSlim turn = new(1, 1);
    private RuntimePort? port;
    /// <summary>
    /// App the current port was opened for; a field in another app gets a new port.
    /// </summary>
    private string portApp = "";
    private FieldState? field;
    /// <summary>
    /// Id of the field whose state the store currently holds. Setting it to -1 makes the next
    /// OnField treat the field as fresh and reset the store.
    /// </summary>
    private int checkedField;
    /// <summary>
    /// Last text sent to the store with setText. It is cleared for a fresh field so that field's
    /// first text is always sent.
    /// </summary>
    private string text = "";
    private List<Suggestion> suggestions = new();
    private readonly List<BadgeWindow> pageBadges = new();
    /// <summary>
    /// Start and end offsets of sentences the store still has waiting for an answer, used to show a
    /// page badge as checking.
    /// </summary>
    private List<(int start, int end)> waiting = new();
    /// <summary>
    /// Range of the page the open list is limited to, or null when the list covers the whole field.
    /// </summary>
    private (int start, int end)? listSpan;
    /// <summary>
    /// Bounds the open list is placed against; empty means the field badge is used.
    /// </summary>
    private Rectangle listAnchor;
    private bool checking;
    private bool unavailable;
    /// <summary>
    /// Latest screen rectangles from the engine. They are used only while their field id and
    /// version match the current field and the text is not moving.
    /// </summary>
    private MarkBoxes? boxes;
    /// <summary>
    /// answered and asked only time the first answer for the log; asked is the tick count of the
    /// first request.
    /// </summary>
    private bool answered;
    private long asked;
    /// <summary>
    /// Which panel is showing: "" for none, "card" or "list".
    /// </summary>
    private string panelView = "";
    private string? cardFor;
    /// <summary>
    /// Whether the open card came from the pointer rather than the caret; only pointer cards time
    /// out when the pointer leaves.
    /// </summary>
    private bool cardByHover;
    /// <summary>
    /// Suggestion the user closed; it stays closed while the caret remains inside it.
    /// </summary>
    private string? cardClosedFor;
    /// <summary>
    /// Last seen value of the field's CaretMoves counter; a different value means the caret has
    /// moved since.
    /// </summary>
    private int caretMoves;
    /// <summary>
    /// Tick count at which a pointer card closes; 0 means no close is pending.
    /// </summary>
    private long hoverHideAt;
    private readonly bool testAnswers;
    /// <summary>
    /// Token and app of the previous fresh field, handed to the store when the next field arrives
    /// so the previous field's results can be remembered.
    /// </summary>
    private string lastToken = "";
    private string lastApp = "";
    /// <summary>
    /// Failure kinds already logged, so each kind is written only once.
    /// </summary>
    private readonly HashSet<string> errors = new();
    /// <summary>
    /// Start and Length are offsets into the field text. Before and After are passed to the panel
    /// unchanged.
    /// </summary>
    private sealed record Suggestion(string Id, int Start, int Length, string Original,
        string Replacement, string Before, string After);

    public EveryAppChecker(ExtensionRuntime runtime, bool testAnswers = false)
    {
        this.testAnswers = testAnswers;
        this.runtime = runtime;
        // When the runtime becomes ready, checkedField is reset so the current field goes through
        // OnField again as if newly entered.
        runtime.ReadyChanged += () =>
        {
            if (!runtime.Ready) return;
            checkedField = -1;
            if (this.field is { Id: > 0 } field) OnField(field);
        };
        // The engine reports field changes to OnField and underline rectangles to OnBoxes.
        engine = new EveryAppEngine(f => OnField(f), OnBoxes);
        // The badge opens the list of every suggestion in the field.
        badge.Clicked = () =>
        {
            if (panelView == "list") { ClosePanel(); return; }
            TrackListOpened(suggestions.Count);
            OpenList(null, badge.Bounds);
        };
        // The panel asks PanelSpot where to go whenever it is placed.
        panel.Place = PanelSpot;
        panel.OnAction = (a, id) => OnPanel(a, id);
        settle.Tick += (_, _) => { settle.Stop(); Ask(); };
        pointer.Tick += (_, _) => Hover();
        pointer.Start();
        // Not awaited: Start polls in the background until the runtime has a WebView2 environment.
        Start();
    }

    private async Task Start()
    {
        // Waits in 200 ms steps for the environment, and gives up if the checker is disposed
        // first.
        while (runtime.Environment is null && !disposed)
            await Task.Delay(200);
        if (disposed || runtime.Environment is not { } environment) return;
        try
        {
            // If the panel fails to start, the failure is logged by exception type only and quick
            // actions are still tried.
            await panel.StartAsync(environment);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or ArgumentException)
        {
            Log("the card didn't start: " + ex.GetType().Name);
        }
        // Quick actions need native-content.html under the extension root; without it they are
        // skipped and the rest of the checker runs without them.
        if (disposed || !File.Exists(Path.Combine(ExtensionRuntime.Root, "__runtime", "native-content.html"))) { if (!disposed) Log("quick actions unavailable: the extension's files are missing from the app"); return; }
        try
        {
            var started = new QuickActions(runtime, engine)
            {
                OnPillUp = up =>
                {
                    // When the pill comes up, a card over the text is closed so the two don't
                    // compete.
                    pillUp = up;
                    if (up && panelView == "card") ClosePanel();
                },
            };
            await started.StartAsync(environment);
            // quick is set only after it has started. Field changes before then skipped it, so the
            // current field is handed over at once.
            quick = started;
            if (field is { } current) quick.FieldChanged(current, Issues());
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or ArgumentException)
        {
            Log("quick actions didn't start: " + ex.GetType().Name);
        }
    }

    /// <summary>The app of the current field.</summary>
    public string? App => @field is { } current && !string.IsNullOrEmpty(current.App)
        ? current.App : null;

    /// <summary>What quick actions need to offer per-issue fixing.</summary>
    private IReadOnlyList<(int start, int end, string original, string replacement)> Issues() =>
        suggestions.Select(s => (s.Start, s.Start + s.Length, s.Original, s.Replacement)).ToList();

    /// <summary>Sent to the extension host.</summary>
    private void Track(string name, JsonObject props)
    {
        // Fire-and-forget: the reply from the host is ignored.
        runtime.Send(new JsonObject
        {
            ["type"] = "odgc-telemetry",
            ["event"] = name,
            ["props"] = props,
        }, _ => { });
    }

    /// <summary>
    /// The state is "issues" when count is above zero, otherwise "off" if the store is unavailable,
    /// otherwise "ok".
    /// </summary>
    private void TrackListOpened(int count) =>
        Track("badge_hovered", new JsonObject
        {
            ["badge"] = "full",
            ["state"] = count > 0 ? "issues" : unavailable ? "off" : "ok",
            ["count"] = count,
        });

    /// <summary>
    /// An empty replacement means the original text is simply removed.
    /// </summary>
    private static string Kind(Suggestion s) =>
        s.Replacement.Length > 0 ? "replace" : "remove";

    private async Task OnField(FieldState state)
    {
        await turn.WaitAsync();
        try
        {
            // True only when the same field reports different text, i.e. it was typed into; this
            // lets FollowCaret treat typing inside a word as closing its card.
            var typed = field is { } had && had.Id == state.Id && had.Text != state.Text;
            // An AI chat box is handed to quick actions only; nothing is underlined in it.
            if (state.Id != 0 && NativeApps.AiChat.Contains(state.App))
            {
                // The chat field goes to quick actions with no issues, then its Id is cleared so
                // everything below treats it as no checkable field.
                quick?.FieldChanged(state, Array.Empty<(int, int, string, string)>());
                state = state with { Id = 0 };
            }
            field = state;
            // For a chat field the null hand-off is skipped, so quick actions keep the field they
            // were just given.
            if (state.Id != 0) quick?.FieldChanged(state, Issues());
            else if (!NativeApps.AiChat.Contains(state.App))
                quick?.FieldChanged(null, Array.Empty<(int, int, string, string)>());
            // Id 0 means no checkable field: the timer is stopped and underlines, badges and panel
            // are all removed.
            if (state.Id == 0)
            {
                settle.Stop();
                underlines.Hide();
                badge.Hide();
                HidePageBadges(0);
                ClosePanel();
                return;
            }
            // Without a ready runtime there is no store to ask, so only the current state is
            // drawn.
            if (!runtime.Ready) { Draw(); return; }
            var fresh = state.Id != checkedField;
            if (fresh)
            {
                // Serialising through JsonArray embeds the tokens, apps and text in the script as
                // quoted JSON literals.
                var args = new JsonArray(lastToken, lastApp, state.Token, state.App, state.Text).ToJsonString();
                // The store remembers the previous field's token with its app, plus a flag set
                // when the app differs. It then takes back any stored results for the new token
                // and resets itself with them, and returns whether anything came back.
                var carryOver = await runtime.Evaluate("(() => { const s = __pwaStore; const a = " + args + "; if (a[0]) s.remember(a[0], a[1], [], a[1] !== a[3]); const back = a[2] ? s.take(a[2], a[3], a[4]) : null; s.reset(back); return !!back; })()");
                if (carryOver?.GetValue<bool>() ?? false)
                    Log($"back in a field of {state.App}: results kept");
                lastToken = state.Token;
                lastApp = state.App;
                text = "";
                // The port is replaced only when there is none, it has closed, or the field
                // belongs to another app; after the new port opens, the store's waiting set is
                // cleared.
                if (port is null || !port.Open || portApp != state.App)
                {
                    port?.Disconnect();
                    portApp = state.App;
                    port = runtime.Connect("odgc", "native://" + state.App.ToLowerInvariant());
                    port.OnMessage = message => OnAnswer(message);
                    await runtime.Store("clearWaiting");
                }
                checkedField = state.Id;
            }
            // A text change restarts the settle timer: 250 ms for a fresh field, 900 ms otherwise,
            // so each keystroke pushes Ask back.
            if (state.Text != text)
            {
                text = state.Text;
                // keepEdit is true for a field already being checked and false for a fresh one.
                await runtime.Store("setText", text, new JsonObject { ["keepEdit"] = !fresh });
                settle.Stop();
                settle.Interval = fresh ? FirstLook : TypingPause;
                settle.Start();
                await Rebuild(typed);
                return;
            }
            // Same text, e.g. only the caret or position changed: redraw and let the card follow
            // the caret.
            Draw();
            FollowCaret(false);
        }
        finally { turn.Release(); }
    }

    /// <summary>Asked only once the text has stopped moving, so nothing is sent while
    /// it is still being written.</summary>
    private async Task Ask()
    {
        await turn.WaitAsync();
        try
        {
            // The field may have changed between the timer starting and firing, so nothing is sent
            // unless it is still the checked field.
            if (field is not { Id: > 0 } current || current.Id != checkedField || !runtime.Ready) return;
            // The store answers with the items to check, a sentence count and an urgent count; a
            // missing item list counts as empty.
            var sent = await runtime.Store("request", (JsonNode?)null, new JsonObject());
            if (sent?["items"] is not JsonArray items)
                items = new JsonArray();
            Log($"text settled in {current.App}: {sent?["sentences"]?.GetValue<int>() ?? 0} sentences, {items.Count} to check");
            if (items.Count == 0) { Draw(); return; }
            // Stamped only for the first request before any answer arrives.
            if (!answered && asked == 0) asked = Environment.TickCount64;
            port?.Post(new JsonObject
            {
                ["type"] = "check",
                ["fieldId"] = "native-field",
                ["items"] = items.DeepClone(),
                ["urgent"] = sent?["urgent"]?.GetValue<int>() ?? 0,
            });
            // In test mode each item is answered at once by TestAnswer instead of by the port.
            if (testAnswers)
                // Each one is its own store call.
                foreach (var item in items.OfType<JsonObject>())
                    await runtime.Store("received", TestAnswer(item));
            await Rebuild();
        }
        finally { turn.Release(); }
    }

    /// <summary>Used in place of the model when testing: each sentence gets one
    /// correction, its last word that starts in lower case capitalised.</summary>
    private static JsonObject TestAnswer(JsonObject item)
    {
        // Matches a lower-case letter followed by at least one more letter, so one-letter words
        // never match. For "the cat sat" the last match is "sat" at 8–11, which becomes "Sat".
        var matches = System.Text.RegularExpressions.Regex.Matches(
            item["text"]?.GetValue<string>() ?? "", @"\p{Ll}\p{L}+");
        var corrections = new JsonArray();
        if (matches.Count > 0)
        {
            var last = matches[matches.Count - 1];
            corrections.Add(new JsonObject
            {
                ["start"] = last.Index,
                ["end"] = last.Index + last.Length,
                ["replacement"] = char.ToUpperInvariant(last.Value[0]) + last.Value[1..],
            });
        }
        // The item's key is copied so the store can match the result to its sentence.
        return new JsonObject
        {
            ["type"] = "result",
            ["key"] = item["key"]?.DeepClone(),
            ["corrections"] = corrections,
        };
    }

    private async Task OnAnswer(JsonNode? message)
    {
        await turn.WaitAsync();
        try
        {
            // Only the first answer after a request is timed for the log.
            if (!answered && field is { Id: > 0 } current)
            {
                answered = true;
                Log($"first answer in {current.App} after {Environment.TickCount64 - asked} ms");
            }
            var count = (message?["corrections"] as JsonArray)?.Count ?? 0;
            if (message?["error"] is JsonValue err && err.TryGetValue<string>(out var failure))
            {
                // Each kind of failure is logged once, without its detail.
                var kind = failure.Split(':')[0];
                if (errors.Add(kind)) Log("a check failed in " + portApp + ": " + kind);
            }
            else if (message?["skipped"] is JsonValue skip && skip.TryGetValue<string>(out var reason))
                Log("a sentence was skipped in " + portApp + ": " + reason);
            else Log($"a sentence answered in {portApp}: {count} correction(s)");
            // In test mode the store has already been fed by Ask, so port answers are only logged.
            if (testAnswers) return;
            // The store returns true when the answer changes what is shown; only then are
            // suggestions rebuilt.
            if (await runtime.Store("received", message) is { } value && value.GetValue<bool>())
                await Rebuild();
        }
        finally { turn.Release(); }
    }

    /// <summary>
    /// Does not take the semaphore itself; it is only called from steps that already hold it.
    /// </summary>
    private async Task Rebuild(bool typed = false)
    {
        var f = field;
        if (f is null || f.Id <= 0) return;
        // Nothing is excluded here.
        var built = await runtime.Store("build", new JsonObject { ["hidden"] = new JsonArray() });
        // Reads the store's checking and unavailable flags, plus the start and end of each
        // sentence whose key is still waiting.
        var state = await runtime.Evaluate("({ checking: __pwaStore.checking, unavailable: __pwaStore.unavailable, waiting: __pwaStore.sentences.filter(s => __pwaStore.waiting.has(s.key)).map(s => [s.start, s.end]) })");
        // Missing offsets default to 0.
        waiting = (state?["waiting"] as JsonArray ?? new JsonArray()).OfType<JsonArray>()
            .Select(w => (w[0]?.GetValue<int>() ?? 0, w[1]?.GetValue<int>() ?? 0)).ToList();
        var was = checking;
        checking = state?["checking"]?.GetValue<bool>() ?? false;
        unavailable = state?["unavailable"]?.GetValue<bool>() ?? false;
        var before = suggestions.Count;
        // The list is replaced as a whole from what the store built; missing fields become empty
        // strings or 0.
        suggestions = (built?["field"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(s => new Suggestion(
                s["id"]?.GetValue<string>() ?? "",
                s["start"]?.GetValue<int>() ?? 0,
                s["length"]?.GetValue<int>() ?? 0,
                s["original"]?.GetValue<string>() ?? "",
                s["replacement"]?.GetValue<string>() ?? "",
                s["before"]?.GetValue<string>() ?? "",
                s["after"]?.GetValue<string>() ?? "")).ToList();
        if (suggestions.Count != before || checking != was)
            Log($"{suggestions.Count} suggestion(s) in {f.App}{(checking ? ", still checking" : "")}");
        // The field id and version go with the marks so OnBoxes can drop rectangles computed for
        // older text.
        engine.Underline(f.Id, f.Version, suggestions.Select(s => new Mark(s.Id, s.Start, s.Length, s.Original)).ToList());
        // Quick actions are updated only when the number of suggestions changes.
        if (suggestions.Count != before)
            quick?.FieldChanged(f, Issues());
        Draw();
        FollowCaret(typed);
    }

    private void OnBoxes(MarkBoxes found)
    {
        var f = field;
        // Rectangles for another field or an older version of the text are dropped.
        if (f is null || f.Id <= 0 || found.FieldId != f.Id || found.Version != f.Version) return;
        boxes = found;
        Draw();
    }

    private string lastDrawn = "";
    private string lastShows = "";

    private void Draw()
    {
        var f = field;
        if (f is null || f.Id <= 0) { underlines.Hide(); badge.Hide(); HidePageBadges(0); return; }
        var found = CurrentBoxes();
        if (found is not null)
            underlines.Show(f.Bounds, found.Boxes.SelectMany(x => x.Rects));
        else underlines.Hide();
        // The log notes the centre of the first rectangle, e.g. Left 100, Width 40, Top 20, Height
        // 10 gives 120,25.
        var shown = found is null ? null : found.Boxes.FirstOrDefault().Rects?.FirstOrDefault();
        var note = found is null ? "" : $"{found.Boxes.Count} underlined word(s)" + (shown is { } first ? $", first at {(int)(first.Left + first.Width / 2f)},{(int)(first.Top + first.Height / 2f)}" : "");
        // A note is logged only when it differs from the last one.
        if (note != lastDrawn && note != "") { Log(note + " in " + f.App); lastDrawn = note; }
        // A card is not left over text that is moving: it would be gone by the time
        // anyone clicked it.
        if (panelView == "card" && (f.Moving || found is null)) ClosePanel();
        else panel.Reposition();
        // Blank text or no ready runtime shows no badge at all.
        if (string.IsNullOrWhiteSpace(f.Text) || !runtime.Ready) { badge.Hide(); HidePageBadges(0); return; }
        // Each page gets its own badge over the part of its text on screen, counting
        // only what was found in it.
        if (f.Pages is { Count: > 0 } pages)
        {
            badge.Hide();
            for (var i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                // Page badges are created on demand and reused by index; index is copied so each
                // click handler keeps its own page number.
                if (pageBadges.Count <= i)
                {
                    var made = new BadgeWindow();
                    var index = i;
                    made.Clicked = () => PageBadgeClicked(index);
                    pageBadges.Add(made);
                }
                // Counts suggestions that start inside the page's end-exclusive range.
                var onPage = suggestions.Count(s => s.Start >= page.Start && s.Start < page.End);
                // A waiting sentence counts when it overlaps the page, e.g. a page from 100 to 200
                // overlaps a sentence from 190 to 210.
                var live = settle.Enabled || waiting.Any(w => w.start < page.End && w.end > page.Start);
                // Priority order: unavailable, then checking, then issues, then clear.
                var look = unavailable ? BadgeWindow.Look.Unavailable : live ? BadgeWindow.Look.Checking
                    : onPage > 0 ? BadgeWindow.Look.Issues : BadgeWindow.Look.Clear;
                // The badge covers only the part of the page that lies inside the field's bounds;
                // it is hidden when that part is empty or the text is moving.
                var area = Rectangle.Intersect(page.Bounds, f.Bounds);
                if (f.Moving || area.IsEmpty) pageBadges[i].Hide();
                else pageBadges[i].Show(area, look, onPage);
                // The list open for this page follows its badge when the page scrolls.
                if (panelView == "list" && listSpan is var spanNow && page.Start == spanNow?.start && page.End == spanNow.Value.end
                    && pageBadges[i].Visible && listAnchor != pageBadges[i].Bounds)
                {
                    listAnchor = pageBadges[i].Bounds;
                    panel.Reposition();
                }
            }
            // Hides badges left over from an earlier text that had more pages.
            HidePageBadges(pages.Count);
            if (pageBadges.Take(pages.Count).FirstOrDefault(b => b.Visible) is { } visible)
                BadgeShown(f, visible.Showing);
            LogBadges(f.App, string.Join(", ", pageBadges.Take(pages.Count).Where(b => b.Visible).Select(b => b.Shows)));
            panel.Raise();
            return;
        }
        HidePageBadges(0);
        // The field badge shows checking while the store checks or the settle timer is still
        // running.
        var fieldLook = unavailable ? BadgeWindow.Look.Unavailable : checking || settle.Enabled ? BadgeWindow.Look.Checking :
            suggestions.Count > 0 ? BadgeWindow.Look.Issues : BadgeWindow.Look.Clear;
        // Falls back to the whole field bounds when the field reports no badge area.
        badge.Show(f.BadgeArea.IsEmpty ? f.Bounds : f.BadgeArea, fieldLook, suggestions.Count);
        LogBadges(f.App, badge.Visible ? badge.Shows : "");
        BadgeShown(f, fieldLook);
        panel.Raise();
    }

    /// <summary>Recorded once per field.</summary>
    private void BadgeShown(FieldState f, BadgeWindow.Look look)
    {
        // Fields without a token are never tracked.
        if (badgeShownFor == f.Token || string.IsNullOrEmpty(f.Token)) return;
        badgeShownFor = f.Token;
        var state = look switch
        {
            BadgeWindow.Look.Unavailable => "off",
            BadgeWindow.Look.Checking => "checking",
            BadgeWindow.Look.Issues => "issues",
            _ => "ok",
        };
        Track("badge_shown", new JsonObject { ["badge"] = "full", ["state"] = state });
    }

    private void LogBadges(string app, string shows)
    {
        if (shows == lastShows || shows == "") return;
        lastShows = shows;
        Log("badge shows " + shows + " in " + app);
    }

    private void HidePageBadges(int from)
    {
        for (var i = from; i < pageBadges.Count; i++)
            pageBadges[i].Hide();
    }

    /// <summary>Opens the same list the full badge does, scoped to this badge's page.</summary>
    private void PageBadgeClicked(int index)
    {
        // A click that arrives after the pages have changed and no longer has a page is ignored.
        if (field?.Pages is not { } pages || index >= pages.Count) return;
        var span = (pages[index].Start, pages[index].End);
        // Clicking the badge whose list is already open closes it.
        if (panelView == "list" && listSpan == span) { ClosePanel(); return; }
        TrackListOpened(suggestions.Count(s => s.Start >= span.Start && s.Start < span.End));
        OpenList(span, pageBadges[index].Bounds);
    }

    /// <summary>
    /// Returns null while the text moves or when the boxes belong to another field or version.
    /// </summary>
    private MarkBoxes? CurrentBoxes() =>
        field is { } f && f.Id > 0 && boxes is { } b && b.FieldId == f.Id
            && b.Version == f.Version && !f.Moving ? b : null;

    private static JsonObject SuggestionState(Suggestion s) => new()
    {
        ["id"] = s.Id, ["original"] = s.Original, ["replacement"] = s.Replacement,
        ["before"] = s.Before, ["after"] = s.After,
    };

    /// <summary>Opens the suggestion the caret is inside once the caret has moved into
    /// it, and keeps a visible card in step with it.</summary>
    private void FollowCaret(bool typed)
    {
        var f = field;
        if (f is not { Id: > 0 }) return;
        // The caret counts as inside a suggestion only if its mark is still among the current
        // suggestions.
        var inside = f.CaretMark is { } mark && suggestions.Any(s => s.Id == mark) ? f.CaretMark : null;
        var moved = f.CaretMoves != caretMoves;
        caretMoves = f.CaretMoves;
        // A suggestion closed on purpose stays closed while the caret sits in it.
        // Typing into the same word counts as closing it.
        if (typed && inside is not null) cardClosedFor = inside;
        // Leaving the closed suggestion clears the memory, so coming back opens it again.
        if (inside != cardClosedFor) cardClosedFor = null;
        var open = inside is not null && inside != cardClosedFor;
        var shown = panelView == "card" && inside is not null && cardFor == inside;
        // The card opens when the caret has moved into a suggestion, and is redrawn when it is
        // already showing, so it stays in step with the suggestion.
        if (open && (moved || shown) && !pillUp)
        {
            // A caret card already showing for this suggestion is left as is; a pointer card is
            // reopened as a caret card.
            if (!shown || cardByHover) OpenCard(inside!, false);
        }
        else if (open)
        {
            // The caret sits in a suggestion without moving: a pointer card or this suggestion's
            // card stays open, and a caret card for another suggestion closes.
            if (panelView != "card" || cardByHover || cardFor == inside) return;
            ClosePanel();
        }
        else if (panelView == "card")
        {
            // A card opened by the pointer stays while its suggestion is still there;
            // the pointer closes it.
            if (cardByHover && suggestions.Any(s => s.Id == cardFor)) return;
            ClosePanel();
        }
        else if (panelView == "list")
        {
            // The list is drawn again from what is found now.
            if (suggestions.Count == 0) { ClosePanel(); return; }
            // The list is redrawn from the current suggestions and closes once none are left.
            panel.Render(ListState());
        }
    }

    private void Hover()
    {
        // Hovering does nothing while a list is open, the pill is up, or no current boxes exist.
        if (panelView == "list" || pillUp || CurrentBoxes() is not { } boxes) return;
        var cursor = Cursor.Position;
        // The pointer resting on the open card keeps it open.
        if (panelView == "card" && panel.Open && panel.Bounds.Contains(cursor))
        { hoverHideAt = 0; return; }
        foreach (var item in boxes.Boxes)
        {
            var id = item.Id;
            // Each rectangle is widened by 1 px on each side and 3 px above and below, so a 10×12
            // box is hit across 12×18.
            if (item.Rects.Any(r => RectangleF.Inflate(r, 1, 3).Contains(cursor)))
            {
                hoverHideAt = 0;
                if (panelView != "card" || cardFor != id) OpenCard(id, true);
                return;
            }
        }
        // A card opened by hover closes a moment after the pointer has left it.
        if (panelView != "card" || !cardByHover) return;
        // An 8 px margin around the card also keeps it open.
        if (Rectangle.Inflate(panel.Bounds, 8, 8).Contains(cursor)) { hoverHideAt = 0; return; }
        var now = Environment.TickCount64;
        // The first check after the pointer leaves sets a 200 ms deadline; a later tick past it
        // closes the card.
        if (hoverHideAt == 0)
            hoverHideAt = now + 200;
        else if (now >= hoverHideAt)
            ClosePanel();
    }

    private void OpenCard(string id, bool hover)
    {
        var suggestion = suggestions.FirstOrDefault(s => s.Id == id);
        if (suggestion is null) return;
        // Shown events are tracked only when a different card opens, not when the same one is
        // redrawn.
        if (panelView != "card" || cardFor != id)
        {
            Log($"card opened in {field?.App} ({(hover ? "pointer" : "caret")})");
            Track("suggestion_shown", new JsonObject { ["kind"] = Kind(suggestion) });
        }
        panelView = "card"; cardFor = id; cardByHover = hover; hoverHideAt = 0;
        panel.Render(new JsonObject { ["view"] = "card", ["suggestions"] = new JsonArray(SuggestionState(suggestion)) });
    }

    private List<Suggestion> Listed()
    {
        // With no page range the list covers all suggestions.
        if (listSpan is not { } span) return suggestions;
        return suggestions.Where(s => s.Start >= span.start && s.Start < span.end).ToList();
    }

    private JsonObject ListState() => new()
    {
        ["view"] = "list",
        ["suggestions"] = new JsonArray(Listed().Select(SuggestionState).ToArray<JsonNode?>()),
    };

    private void OpenList((int start, int end)? span, Rectangle anchor)
    {
        if (field is not { Id: > 0 }) return;
        listSpan = span;
        listAnchor = anchor;
        // Opening the list replaces any card, so the card state is cleared.
        panelView = "list"; cardFor = null; cardByHover = false;
        panel.Render(ListState());
    }

    private void ClosePanel()
    {
        // Already closed: the panel is not shut again.
        if (panelView == "") return;
        panelView = ""; cardFor = null; cardByHover = false; hoverHideAt = 0; listSpan = null; listAnchor = Rectangle.Empty;
        panel.Shut();
    }

    /// <summary>Under the issue when there is one, below the badge otherwise, and flipped
    /// to the other side when that would run off the bottom of the screen.</summary>
    private Point PanelSpot(Size size)
    {
        // Without a visible field badge, a 32×26 area at the field's bottom-right corner stands in
        // for it.
        var badge = this.badge.Visible ? this.badge.Bounds
            : field is { } f ? new Rectangle(f.Bounds.Right - 32, f.Bounds.Bottom - 26, 32, 26)
            : Rectangle.Empty;
        var anchor = listAnchor.IsEmpty ? badge : listAnchor;
        // A card sits right against the text it belongs to.
        var gap = 4;
        // A card for a suggestion with visible rectangles is placed against that suggestion's
        // first rectangle, with no gap.
        if (panelView == "card" && CurrentBoxes() is { } found
            && found.Boxes.FirstOrDefault(x => x.Id == cardFor) is { Rects: { Length: > 0 } rects })
        {
            anchor = Rectangle.Round(rects[0]);
            gap = 0;
        }
        var area = Screen.FromRectangle(anchor).WorkingArea;
        var top = anchor.Bottom + gap;
        // With a working area ending at 1040, an anchor bottom of 1000, a gap of 4 and a height of
        // 80, top would be 1004 and the panel would end at 1084, so it is placed above the anchor
        // instead.
        if (top + size.Height > area.Bottom) top = anchor.Top - size.Height - gap;
        // A card lines up with the start edge of its text; a list lines up with the far edge of
        // its anchor, mirrored for right-to-left.
        var x = panelView == "card" ? (Strings.RightToLeft ? anchor.Right - size.Width : anchor.Left) : (Strings.RightToLeft ? anchor.Left : anchor.Right - size.Width);
        // The Math.Max keeps the bounds valid when the panel is wider than the working area; the
        // panel is then pinned 4 px from the left.
        return new Point(Math.Clamp(x, area.Left + 4, Math.Max(area.Left + 4, area.Right - size.Width - 4)), top);
    }

    private async Task OnPanel(string action, string? id)
    {
        await turn.WaitAsync();
        try
        {
        var f = field is { Id: > 0 } ? field : null;
        switch (action)
        {
            case "apply":
                ClosePanel();
                if (f is null) break;
                // A stale suggestion is not written.
                var item = suggestions.FirstOrDefault(s => s.Id == id);
                if (item is null) break;
                Track("suggestion_accepted", new JsonObject { ["kind"] = Kind(item) });
                Write(f, [item]);
                break;
            case "fixAll":
                // Read before ClosePanel, which clears listSpan; a page list therefore fixes only
                // its own page.
                var shown = Listed();
                Track("fix_all_clicked", new JsonObject
                {
                    ["badge"] = "full",
                    ["count"] = shown.Count,
                });
                ClosePanel();
                if (f is null || shown.Count <= 0) break;
                Write(f, shown);
                break;
            case "dismiss":
                ClosePanel();
                if (id is not null)
                {
                    if (suggestions.FirstOrDefault(s => s.Id == id) is { } issue)
                        Track("suggestion_dismissed", new JsonObject { ["kind"] = Kind(issue) });
                }
                if (id is not null)
                {
                    // The store drops the suggestion and the list is rebuilt without it.
                    await runtime.Store("dismiss", id);
                    await Rebuild();
                }
                break;
            case "close":
                // Remembering the closed card stops the caret from reopening it at once.
                if (panelView == "card") cardClosedFor = cardFor;
                ClosePanel();
                break;
            case "website":
                Track("card_brand_link_clicked", new JsonObject { ["card"] = "suggestion" });
                ClosePanel();
                // A failure to open the site is ignored.
                try { Process.Start(new ProcessStartInfo("https://writing-assistant.example/") { UseShellExecute = true })?.Dispose(); } catch (System.ComponentModel.Win32Exception) { }
                break;
        }
        } finally { turn.Release(); }
    }

    /// <summary>Hands the fixes to the engine, which writes them into the field.</summary>
    private void Write(FieldState f, IReadOnlyList<Suggestion> list)
    {
        var fixes = list.Select(s => new Fix(s.Id, s.Start, s.Length, s.Original, s.Replacement)).ToList();
        // The fixes carry the field id and version they were made for; the engine reports back
        // through OnWritten.
        engine.Write(f.Id, f.Version, fixes, result => OnWritten(result, fixes.Count));
    }

    private async Task OnWritten(FixResult result, int count)
    {
        await turn.WaitAsync();
        try
        {
        Log($"{result.Written.Count} of {count} fix(es) written in {field?.App}: {result.How}{(result.Unseen.Count > 0 ? $", {result.Unseen.Count} not shown in its text yet" : "")}");
        // The written fixes are given to the store only while the same field is still current.
        if (result.Written.Count > 0 && field is { Id: > 0 } f && f.Id == result.FieldId)
            await runtime.Store("carryOver", new JsonArray(result.Written.Select(x =>
                (JsonNode?)new JsonObject { ["id"] = x.Id, ["start"] = x.Start, ["length"] = x.Length, ["replacement"] = x.Replacement }).ToArray()));
        // The flash marks each replacement where it lands once the earlier ones have
        // shifted the text.
        if (result.Written.Count > 0 && quick is not null)
        {
            var spans = new List<(int Start, int End)>();
            // With fixes sorted by start, each span is moved by the length change of the fixes
            // before it. Replacing 3 chars at 5 with 5 chars gives span 5–10 and a shift of +2, so
            // a fix at 20 replaced by "ok" flashes at 22–24.
            var shift = 0;
            foreach (var written in result.Written.OrderBy(x => x.Start))
            {
                // Removals add no span but still shift later ones.
                if (written.Replacement.Length > 0)
                    spans.Add((written.Start + shift, written.Start + shift + written.Replacement.Length));
                shift += written.Replacement.Length - written.Length;
            }
            if (spans.Count > 0) quick.FlashSoon(spans);
            else Log("flash: nothing fixed to show");
        }
        // Fixes not yet seen in the text are dismissed in the store.
        foreach (var fix in result.Unseen)
            await runtime.Store("dismiss", fix.Id);
        // Rebuilt only when something was dismissed.
        if (result.Unseen.Count > 0) await Rebuild();
        }
        finally { turn.Release(); }
    }

    private bool disposed;

    public void Dispose()
    {
        // Also stops the polling loop in Start if it is still waiting.
        disposed = true;
        quick?.Dispose();
        pointer.Dispose();
        settle.Dispose();
        panel.Dispose();
        engine.Dispose();
        port?.Disconnect();
        underlines.Dispose();
        badge.Dispose();
        foreach (var page in pageBadges) page.Dispose();
    }
}
