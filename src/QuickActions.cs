using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrivateWritingAssistant;

// The extension's toolbar, drawn by a WebView page into its own window, which is shaped to what
// the page shows: the pill, the empty-field offer, the paste offer and the cards that write into the
// focused field.

sealed class QuickActions: IRuntimeContent, IDisposable {
    readonly ExtensionRuntime runtime;
    readonly EveryAppEngine engine;
    readonly QuickActionsWindow window = new();
    readonly WebView2 view = new() { DefaultBackgroundColor = Color.Transparent };
    readonly InputHooks hooks = new();
    readonly WashWindow tint = new(0.22);
    readonly WashWindow flash = new(0.35);
    /// <summary>
    /// One-shot delay before the focused field is looked at again after a click or a scroll.
    /// </summary>
    readonly System.Windows.Forms.Timer rescan = new();

    // One instance serves the pill, the empty-field offer and every card; only the page they open
    // and what they are told differ -- so these hold a page's observations across a switch.
    public string PageId => "qa";

    bool loaded;
    bool shown;
    Rectangle placed;
    bool focusCard;
    bool mouseHeld;
    FieldState? field;
    FieldState? sentField;
    (Point At, long Time)? lastMouseUp;
    long lastClick;
    string lastSaid = "";
    /// <summary>
    /// Holds the last signature sent, "kept" while a card holds a field the app let go of, or "" to
    /// force a resend.
    /// </summary>
    string lastSent = "";
    string? blankOffered;
    Rectangle monitor = Rectangle.Empty;
    double scale = 1;
    /// <summary>
    /// These are screen pixels with corner radii in device pixels, as Shape converts them.
    /// </summary>
    List<(Rectangle R, int Round)> boxes = [];
    IReadOnlyList<(int Start, int End, string Original, string Replacement)> issues = [];

    // The "New line" offer rides on the app's own Enter. A plain Enter arms a wait; a caret
    // that then still rests in the same field with the same text after a longer look is offered a new line.
    readonly System.Windows.Forms.Timer enterWait = new();
    int enterStage; // 0 idle, 1 no caret yet, 2 caret waiting out a dialog that never appears
    FieldState? enterField;

    // A paste into an AI chat's composer, looked at half a second after Ctrl+V.
    readonly System.Windows.Forms.Timer pasteWait = new() { Interval = 500 };
    FieldState? pasteBefore;

    // Fired when the page's surfaces show or hide.
    public Action<bool>? OnPillUp;

    // Reports the boxes and tints the page draws, whenever they change.
    const string BoxesScript = """
(() => {
  const TINTS = new Set(['ODGC-SCOPE', 'ODGC-PASTE-TINT']);
  let last = '';
  const shows = (cs) => cs.display !== 'none' && cs.visibility !== 'hidden' && parseFloat(cs.opacity || '1') > 0.02;
  function collect() {
    const boxes = [], tints = [];
    for (const host of document.documentElement.querySelectorAll('*')) {
      if (!host.tagName.startsWith('ODGC-') || !host.shadowRoot) continue;
      const hs = getComputedStyle(host);
      if (!shows(hs)) continue;
      if (TINTS.has(host.tagName)) {
        for (const el of host.shadowRoot.querySelectorAll('.scope')) {
          const r = el.getBoundingClientRect();
          if (r.width > 0 && r.height > 0) tints.push([r.left, r.top, r.width, r.height]);
        }
        continue;
      }
      // The host's own box only when nothing inside it draws: a pill's host is as big as the pill but square,
      // and its corners would show the page's see-through background as black.
      const own = host.getBoundingClientRect();
      const before = boxes.length;
      const stack = [...host.shadowRoot.children];
      let n = 0;
      while (stack.length && n++ < 3000) {
        const el = stack.pop();
        if (el.tagName === 'STYLE' || el.tagName === 'LINK') continue;
        const cs = getComputedStyle(el);
        if (!shows(cs)) continue;
        const top = el.parentNode === host.shadowRoot;
        if (top || cs.position === 'absolute' || cs.position === 'fixed') {
          const r = el.getBoundingClientRect();
          if (r.width > 0 && r.height > 0 && boxes.length < 400) boxes.push([r.left, r.top, r.width, r.height, parseFloat(cs.borderTopLeftRadius) || 0]);
        }
        for (const child of el.children) stack.push(child);
      }
      if (boxes.length === before && own.width > 0 && own.height > 0) boxes.push([own.left, own.top, own.width, own.height, parseFloat(hs.borderTopLeftRadius) || 0]);
    }
    return { boxes, tints };
  }
  function report() {
    const found = collect();
    const json = JSON.stringify(found);
    if (json === last) return;
    last = json;
    self.__pwaToApp?.({ kind: 'native', action: 'boxes', ...found });
  }
  let queued = false;
  const soon = () => { if (!queued) { queued = true; setTimeout(() => { queued = false; report(); }, 16); } };
  document.addEventListener('DOMContentLoaded', () => {
    new MutationObserver(soon).observe(document.documentElement, { subtree: true, childList: true, attributes: true });
    // A card's views change inside shadow roots, and they animate: looked at again while anything shows.
    setInterval(() => { if (last && last !== '{"boxes":[],"tints":[]}') report(); }, 100);
    addEventListener('resize', soon);
    report();
  });
})();
""";

    (string Token, int Id, Action<FieldState> Run, Action Fail, long Deadline)? pendingWrite;

    static void Log(string line) => AppLog.Line($"[quick-actions] {line}");

    public QuickActions(ExtensionRuntime runtime, EveryAppEngine engine) {
        this.runtime = runtime;
        this.engine = engine;
        window.Controls.Add(view);
        rescan.Tick += (_, _) => {
            rescan.Stop();
            // A manual Rescan should show even an unchanged field, and a left-over empty-field offer should retry.
            lastSent = "";
            if (field != null) FieldChanged(field, issues);
            ClickedField();
        };
        enterWait.Tick += (_, _) => EnterWaited();
        pasteWait.Tick += (_, _) => { pasteWait.Stop(); OfferPaste(); };
        hooks.MouseDown += pointed => OnMouseDown(pointed);
        hooks.MouseUp += (pointed, single) => OnMouseUp(pointed, single);
        // Scrolling moves the field under the toolbar, so it is placed again, except while a card
        // has the keyboard.
        hooks.Wheel += () => { if (shown && !focusCard) Rescan(200); };
        hooks.KeyDown += (vk, ctrl, alt) => OnKeyDown(vk, ctrl, alt);
    }

    public async Task StartAsync(CoreWebView2Environment environment) {
        window.Show();
        await view.EnsureCoreWebView2Async(environment);
        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = Environment.GetCommandLineArgs().Contains("--debug-runtime", StringComparer.OrdinalIgnoreCase);
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.SetVirtualHostNameToFolderMapping(ExtensionRuntime.Host, ExtensionRuntime.Root, CoreWebView2HostResourceAccessKind.Deny);

        await core.AddScriptToExecuteOnDocumentCreatedAsync(runtime.ContentBoot() + "\n" + BoxesScript);
        core.WebMessageReceived += (_, e) => Received(e.WebMessageAsJson);
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.NavigationStarting += (_, e) => {
            // Navigation is confined to pages under the extension's own base URL.
            if (!e.Uri.StartsWith(ExtensionRuntime.BaseUrl, StringComparison.Ordinal)) e.Cancel = true;
        };
        core.PermissionRequested += (_, e) =>
            e.State = e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                ? CoreWebView2PermissionState.Deny : CoreWebView2PermissionState.Allow;
        core.ProcessFailed += (_, e) => {
            var closed = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
            Log($"the page's process ended ({e.ProcessFailedKind}){(closed ? "" : "; reloading")}");
            // Marking the page unloaded stops Native calls until the reloaded page says "loaded".
            // PageState(false, false) hides everything and returns the keyboard.
            loaded = false;
            PageState(false, false);
            // A browser process that ended closed the view for good: it can't be reloaded.
            if (!closed) core.Reload();
        };

        runtime.Attach(this);
        // The window had to be shown for the WebView to be created, and it is parked off-screen
        // until the page draws something.
        Away();
        core.Navigate(ExtensionRuntime.BaseUrl + "__runtime/native-content.html");
    }

    // ----- to the page

    public void Deliver(string method, params JsonNode?[] args) {
        if (view.CoreWebView2 == null) return;
        // Arguments are deep-cloned because a JsonNode may have only one parent. The trailing ";
        // 0" keeps the script's result trivial to serialize.
        _ = Run($"__pwaRuntime.{method}.apply(__pwaRuntime, {new JsonArray(args.Select(a => a?.DeepClone()).ToArray()).ToJsonString()}); 0");
    }

    void Native(string call, JsonNode? arg = null) {
        if (!loaded) return;
        // Calls made before the page reports "loaded" are dropped. FieldChanged resends the field
        // once it does.
        _ = Run($"__native.{call}({(arg == null ? "null" : arg.ToJsonString())}); 0");
    }

    /// <summary>
    /// Serializing the id produces a quoted, escaped JavaScript string.
    /// </summary>
    void Answer(string id, JsonObject value) => _ = Run($"__native.answer({JsonSerializer.Serialize(id)}, {value.ToJsonString()}); 0");

    async Task Run(string script) {
        try { await view.CoreWebView2.ExecuteScriptAsync(script); }
        catch (Exception error) when (error is InvalidOperationException or COMException) {
            Log($"the page didn't answer: {error.GetType().Name}");
        }
    }

    // ----- from the page

    void Received(string json) {
        JsonObject? message;
        // Malformed or non-object messages are ignored. Anything not marked "native" goes to the
        // runtime.
        try { message = JsonNode.Parse(json) as JsonObject; } catch (JsonException) { return; }
        if (message == null) return;
        if (message["kind"]?.GetValue<string>() != "native") { runtime.FromContent(this, message); return; }
        var id = message["id"]?.GetValue<string>();
        switch (message["action"]?.GetValue<string>()) {
            case "loaded":
                loaded = true;
                Log("ready");
                if (field != null) FieldChanged(field, issues);
                break;
            case "state":
                PageState(message["visible"]?.GetValue<bool>() ?? false, message["focus"]?.GetValue<bool>() ?? false);
                break;
            case "boxes":
                Shape(message["boxes"] as JsonArray, message["tints"] as JsonArray);
                break;
            case "apply":
                if (id != null) Apply(id, message["edits"] as JsonArray ?? []);
                break;
            case "insert":
                if (id != null) Insert(id, message);
                break;
            case "rects":
                if (id != null) Rects(id, message["start"]?.GetValue<int>() ?? 0, message["end"]?.GetValue<int>() ?? 0);
                break;
            case "flash":
                Flash(message);
                if (id != null) Answer(id, new JsonObject { ["ok"] = true });
                break;
        }
    }

    // ----- what the "Fix it" button showed the user, flashed in the field

    void Flash(JsonObject message) {
        var spans = new List<(int Start, int End)>();
        if (message["ranges"] is JsonArray ranges)
            foreach (var range in ranges)
                if (range is JsonArray pair && pair.Count == 2) spans.Add((pair[0]!.GetValue<int>(), pair[1]!.GetValue<int>()));
        if (message["start"]?.GetValue<int>() is int start && message["end"]?.GetValue<int>() is int end) spans.Add((start, end));
        // Empty or inverted spans are dropped, and nothing flashes if none remain.
        spans = spans.Where(s => s.End > s.Start).ToList();
        if (spans.Count > 0) FlashSoon(spans);
    }

    // Waited out briefly, so the field's new text is live before it is measured.
    public void FlashSoon(IReadOnlyList<(int Start, int End)> spans) {
        // The one-shot timer disposes itself, and it measures whatever field has focus when it
        // fires.
        var wait = new System.Windows.Forms.Timer { Interval = 450 };
        wait.Tick += (_, _) => {
            wait.Stop();
            wait.Dispose();
            if (field is { } current) ShowFlash(current, spans);
        };
        wait.Start();
    }

    public void ShowFlash(FieldState now, IReadOnlyList<(int Start, int End)> spans)
        => engine.Boxes(now.Id, now.Version, spans, found => {
            if (found.Count > 0) flash.Flash(found);
        });

    void PageState(bool visible, bool focus) {
        if (visible != shown) {
            shown = visible;
            Log(visible ? $"shown in {sentField?.App}" : "hidden");
            OnPillUp?.Invoke(visible);
            // Hiding parks the window and drops the tint, while showing places the boxes already
            // known.
            if (!visible) { Away(); tint.Hide(); }
            else if (boxes.Count > 0) Place();
        }
        if (focus == focusCard) return;
        focusCard = focus;
        // keys reach the window only while a card holds the keyboard
        window.AllowsKey = focus;
        if (focus) {
            NativeMethods.AllowActivation(window.Handle, true);
            var took = NativeMethods.TakeForeground(window.Handle);
            view.Focus(); // keystrokes go to the page
            Log(took ? "a card took the keyboard" : "a card could not take the keyboard");
        } else GiveBackKeyboard();
    }

    void GiveBackKeyboard() {
        window.AllowsKey = false;
        NativeMethods.AllowActivation(window.Handle, false);
        // Focus goes back to the app only if our window still holds it and the field's window
        // handle is known.
        if (NativeMethods.GetForegroundWindow() == window.Handle && sentField?.Window is { } w && w != 0)
            NativeMethods.SetForegroundWindow(w);
    }

    // ----- window shape: the page's boxes and tints arrive in CSS pixels of that monitor

    void Shape(JsonArray? found, JsonArray? tints) {
        boxes = [];
        foreach (var node in found ?? []) {
            if (node is not JsonArray item || item.Count < 4) continue;
            var rect = Screen(item[0]!.GetValue<double>(), item[1]!.GetValue<double>(), item[2]!.GetValue<double>(), item[3]!.GetValue<double>());
            // Corner radii arrive in CSS pixels and are scaled to device pixels. A box without a
            // fifth value has square corners.
            boxes.Add((rect, (int)Math.Round((item.Count > 4 ? item[4]!.GetValue<double>() : 0) * scale)));
        }
        var tinted = new List<Rectangle>();
        foreach (var node in tints ?? [])
            if (node is JsonArray item && item.Count >= 4)
                tinted.Add(Screen(item[0]!.GetValue<double>(), item[1]!.GetValue<double>(), item[2]!.GetValue<double>(), item[3]!.GetValue<double>()));
        // Tints show only while the page's surfaces are shown.
        if (tinted.Count > 0 && shown) tint.Show(tinted); else tint.Hide();
        // With nothing to draw, the window is parked rather than hidden.
        if (boxes.Count == 0) { Away(); return; }
        if (shown) Place();
    }

    /// <summary>
    /// Origins are floored and sizes ceiled, so a box never comes out smaller than what the page
    /// drew. At scale 1.5, left 10.3 becomes 15 and width 20.1 becomes 31.
    /// </summary>
    Rectangle Screen(double left, double top, double width, double height)
        => new((int)Math.Floor(monitor.X + left * scale), (int)Math.Floor(monitor.Y + top * scale),
            (int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale));

    void Place() {
        var union = boxes[0].R;
        foreach (var (rect, _) in boxes) union = Rectangle.Union(union, rect);
        // The union grows by 2 pixels and is clipped to the monitor. If nothing is left on the
        // monitor, the window stays where it was.
        union = Rectangle.Intersect(Rectangle.Inflate(union, 2, 2), monitor);
        if (union.IsEmpty) return;
        window.Bounds = union;
        // the page keeps the whole monitor as its document even where the window is only the cards on it
        view.Bounds = new Rectangle(monitor.X - union.X, monitor.Y - union.Y, monitor.Width, monitor.Height);

        // The region starts empty and each box is ORed in. CombineRgn copies the shapes, so each
        // piece is deleted after use.
        IntPtr region = NativeMethods.CreateRectRgn(0, 0, 0, 0);
        foreach (var (rect, round) in boxes) {
            // The radius is capped at half the shorter side. CreateRoundRectRgn takes the corner
            // ellipse's size, hence r * 2.
            var r = Math.Min(round, Math.Min(rect.Width, rect.Height) / 2);
            IntPtr item = r > 1
                ? NativeMethods.CreateRoundRectRgn(rect.X - union.X, rect.Y - union.Y, rect.Right - union.X + 1, rect.Bottom - union.Y + 1, r * 2, r * 2)
                : NativeMethods.CreateRectRgn(rect.X - union.X, rect.Y - union.Y, rect.Right - union.X, rect.Bottom - union.Y);
            NativeMethods.CombineRgn(region, region, item, NativeMethods.RGN_OR);
            NativeMethods.DeleteObject(item);
        }
        NativeMethods.SetWindowRgn(window.Handle, region, true); // now belongs to the window

        if (!window.Visible) window.Show();
        // Logged only when the bounds actually move, to keep the log quiet during animations.
        if (window.Bounds != placed) { placed = window.Bounds; Log($"window at {union.X},{union.Y} {union.Width}x{union.Height}, {boxes.Count} box(es)"); }
        NativeMethods.SetWindowPos(window.Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);
    }

    void Away() {
        // A left edge at or below -30000 means the window is already parked at -32000.
        if (window.Left <= -30000) return;
        NativeMethods.SetWindowRgn(window.Handle, IntPtr.Zero, false);
        window.Bounds = new Rectangle(-32000, -32000, 1, 1);
    }

    void Cover(Rectangle anchor) {
        var wanted = System.Windows.Forms.Screen.FromRectangle(anchor.IsEmpty ? new Rectangle(anchor.Location, new Size(1, 1)) : anchor).Bounds;
        // While a card holds the keyboard, the monitor and scale stay fixed, so the card's
        // coordinates stay valid.
        if (wanted == monitor || focusCard) return;
        monitor = wanted;
        scale = NativeMethods.ScaleOf(wanted);
        // The window is parked before the view is resized, so the old region never shows on the
        // new monitor.
        Away();
        view.Bounds = new Rectangle(0, 0, wanted.Width, wanted.Height);
    }

    // A page's CSS pixels measure from the monitor's corner.
    JsonObject Page(Rectangle r) => new() { ["left"] = (r.X - monitor.X) / scale, ["top"] = (r.Y - monitor.Y) / scale, ["width"] = r.Width / scale, ["height"] = r.Height / scale };

    // ----- input from the applications underneath

    bool OnOurs(Point point) {
        // A parked window counts as not ours.
        if (!window.Visible || window.Left <= -30000) return false;
        var target = NativeMethods.WindowFromPoint(point);
        // The WebView draws in child windows, so the root window is compared.
        return target != IntPtr.Zero && NativeMethods.GetAncestor(target, NativeMethods.GA_ROOT) == window.Handle;
    }

    void OnMouseDown(Point point) {
        mouseHeld = true;
        // A click anywhere else tells the page, which closes what it shows.
        if (shown && !OnOurs(point)) Native("outside");
    }

    // Only a single click counts as clicking into a field for the empty-field offer.
    void OnMouseUp(Point point, bool single) {
        mouseHeld = false;
        if (OnOurs(point)) return; // a click on our own window belongs to the page
        lastMouseUp = (point, Environment.TickCount64);
        if (single) lastClick = Environment.TickCount64;
        enterWait.Stop();
        enterStage = 0; // a click moves the caret anywhere
        Rescan(150);
    }

    void OnKeyDown(int vk, bool ctrl, bool alt) {
        enterWait.Stop(); // any key ends a pending New line wait
        enterStage = 0;
        // a key typed into one of our own cards is the user's reply, not a new field
        if (NativeMethods.GetForegroundWindow() == window.Handle) return;
        if (vk == (int)Keys.Escape && shown) Native("outside");
        if (vk == (int)Keys.Enter && !ctrl && !alt) ArmNewLine(); // plain Enter at the caret: might begin a line below
        if (vk == (int)Keys.V && ctrl && !alt) ArmPaste();
    }

    void Rescan(int delay) {
        rescan.Stop();
        rescan.Interval = delay;
        rescan.Start();
    }

    // The click invitation -- a field clicked within the last second and still empty offers
    // once per field instance.
    void ClickedField() {
        // Fires only within a second of a single click, and only for a known field that is empty
        // or only whitespace.
        if (Environment.TickCount64 - lastClick > 1000 || field is not { Id: > 0 } current || !string.IsNullOrWhiteSpace(current.Text)) return;
        // One offer per field instance, keyed by its token.
        if (blankOffered == current.Token) return;
        blankOffered = current.Token;
        // Zeroing the click keeps later rescans of the same click from offering again.
        lastClick = 0;
        OfferBlank("empty", current);
    }

    // "New line" -- a plain Enter in a multi-line field arms a first look at the caret.
    void ArmNewLine() {
        if (field is not { Id: > 0 } f || f.SingleLine || NativeApps.Chat.Contains(f.App)) return; // chats send on Enter
        enterStage = 1;
        enterField = null;
        enterWait.Interval = 400;
        enterWait.Start();
    }

    void EnterWaited() {
        enterWait.Stop();
        // A first look that finds a selection or no caret cancels the offer.
        if (field is not { Id: > 0 } f || f.SelStart < 0 || f.SelStart != f.SelEnd) { enterStage = 0; return; }
        if (enterStage == 1) {
            enterField = f;
            enterStage = 2;
            // The second look comes 2.6 s later, and the field must be unchanged by then.
            enterWait.Interval = 2600;
            enterWait.Start();
            return;
        }
        enterStage = 0;
        // Still the same field, text and caret after the longer look: offered as a new line.
        if (enterField is { } before && before.Id == f.Id && before.Text == f.Text && before.SelStart == f.SelStart)
            OfferBlank("new_line", f);
    }

    void OfferBlank(string origin, FieldState f) {
        // Offers only to a loaded page showing nothing, with no mouse button held and the caret
        // collapsed.
        if (!loaded || shown || mouseHeld || f.SelStart < 0 || f.SelStart != f.SelEnd) return;
        var chat = NativeApps.Chat.Contains(f.App);
        if (f.SingleLine && !chat) return; // single-line fields get no offer outside chats
        engine.CaretBox(f.Id, caret => {
            // The caret is measured asynchronously, so the field is checked again before anything
            // is offered.
            if (field is not { } still || still.Id != f.Id || still.Text != f.Text || shown) return; // moved while measuring
            var at = caret.IsEmpty && caret.Height == 0
                ? new Rectangle(f.Bounds.Left + 8, f.Bounds.Top + 6, 0, 18) // no caret box: near the field's top left
                : caret;
            Cover(at);
            sentField = f;
            Native("blank", new JsonObject {
                ["app"] = Title(f.App), ["page"] = NativeMethods.WindowTitle(f.Window), ["origin"] = origin,
                ["text"] = f.Text, ["start"] = Math.Min(f.SelStart, f.Text.Length),
                ["rect"] = Page(at), ["bounds"] = Page(f.Bounds), ["chat"] = chat,
            });
        });
    }

    // ----- a paste that left lines behind, once

    void ArmPaste() {
        pasteWait.Stop();
        // Only AI chat apps get the paste offer.
        if (field is not { Id: > 0 } f || !NativeApps.AiChat.Contains(f.App)) return;
        // Looked at half a second later: OfferPaste keeps what it finds only if the text actually changed
        // and the caret now sits after it.
        pasteBefore = f;
        pasteWait.Start();
    }

    void OfferPaste() {
        if (!loaded || mouseHeld || pasteBefore is not { } before) return;
        pasteBefore = null;
        // A different app by the time of the look ends the paste offer.
        if (field is not { Id: > 0 } f || f.App != before.App) return;
        var text = f.Text;
        if (text == before.Text) {
            Log("paste: text unchanged after 0.5 s");
            return;
        }
        // The new text starts where the two agree and ends where they stopped agreeing.
        var old = before.Text;
        var head = 0;
        while (head < Math.Min(old.Length, text.Length) && old[head] == text[head]) head++;
        var tail = 0;
        while (tail < Math.Min(old.Length, text.Length) - head && old[^(tail + 1)] == text[^(tail + 1)]) tail++;
        var end = text.Length - tail;
        // end <= head means the change only removed text, so nothing counts as pasted.
        if (end <= head || f.SelStart != end || f.SelEnd != end) {
            Log("paste: caret not after the pasted text");
            return;
        }
        // measured from the start of the pasted text's last line
        var start = Math.Max(head, text.LastIndexOf('\n', Math.Max(0, end - 1)) + 1);
        engine.Boxes(f.Id, f.Version, [(start, end)], found => {
            if (field is not { } live || live.Id != f.Id || live.Text != text) return;
            // Anchored to the last box, which is the last line of the pasted text.
            var at = found.Count > 0 ? found[^1] : AnchorFallback(f);
            Cover(at);
            sentField = f;
            Log($"pasted {end - head} chars in {f.App}");
            Native("paste", new JsonObject {
                ["app"] = Title(f.App), ["text"] = text, ["start"] = head, ["end"] = end,
                ["rect"] = Page(at), ["bounds"] = Page(f.Bounds), ["singleLine"] = f.SingleLine,
            });
        });
    }

    // ----- what the engine found in the focused field

    public void FieldChanged(FieldState? state, IReadOnlyList<(int Start, int End, string Original, string Replacement)> found) {
        // When the offered field's text grows from blank to something, its token is forgotten, so
        // emptying it later can be offered again.
        if (state is { Id: > 0 } && field is { Id: > 0 } was && was.Id == state.Id && was.Text != state.Text
            && !string.IsNullOrWhiteSpace(state.Text) && blankOffered == state.Token)
            blankOffered = null; // writing started: the restart invitation leaves
        field = state is { Id: > 0 } ? state : null;
        issues = found;
        if (!loaded || mouseHeld) return;
        // Writing "kept" into lastSent makes sure the field's next real signature differs, so the
        // page hears of it once the app holds a field again.
        if (field == null && focusCard) {
            // a card holds the keyboard and the app let go of its field: neither fall nor lift the toolbar
            if (lastSent != "kept") Log("the app let go of its field while a card had the keyboard: card kept");
            lastSent = "kept";
            return;
        }
        if (field is not { SelStart: >= 0 } current) { Send(null, "none"); return; }
        // Keeps the selection inside the text with end >= start. A caret at 10 in a 6-character
        // text becomes 6..6 and is sent as a caret.
        var start = Math.Max(0, Math.Min(current.SelStart, current.Text.Length));
        var end = Math.Max(start, Math.Min(current.SelEnd, current.Text.Length));
        // Any change of app, field, range, text, issue count or selection box gives a new
        // signature. Clearing lastSent forces the same state to be sent again. String hashes
        // differ between runs, but they are only compared within one run.
        var signature = $"{current.App}|{current.Id}|{start}|{end}|{current.Text.GetHashCode()}|{found.Count}|{current.SelRect}";
        if (signature == lastSent) return;
        sentField = current;

        // A collapsed selection goes out with a null rect, which is how Send and the page tell a
        // caret from a selection.
        if (end <= start) { Send(new JsonObject { ["app"] = Title(current.App), ["text"] = current.Text, ["start"] = start, ["end"] = end, ["rect"] = null }, signature); return; }

        var anchor = !current.SelRect.IsEmpty ? current.SelRect : AnchorFallback(current);
        Cover(anchor);
        // Only issues lying wholly inside the selection go to the page.
        var inside = new JsonArray(found.Where(i => i.Start >= start && i.End <= end)
            .Select(i => (JsonNode?)new JsonObject { ["start"] = i.Start, ["end"] = i.End, ["original"] = i.Original, ["replacement"] = i.Replacement }).ToArray());
        Send(new JsonObject {
            ["app"] = Title(current.App), ["text"] = current.Text, ["start"] = start, ["end"] = end,
            ["rect"] = Page(anchor), ["bounds"] = Page(current.Bounds), ["singleLine"] = current.SingleLine, ["issues"] = inside,
            ["aiChat"] = NativeApps.AiChat.Contains(current.App),
        }, signature);
    }

    void Send(JsonObject? data, string signature) {
        if (signature == lastSent) return;
        lastSent = signature;
        var said = data == null ? "no field" : data["rect"] != null ? $"a selection {data["start"]}-{data["end"]} ({(data["issues"] as JsonArray)?.Count ?? 0} issue(s))" : "a caret";
        if (said != lastSaid) { lastSaid = said; Log($"told the page: {said}"); }
        Native("selection", data);
    }

    Rectangle AnchorFallback(FieldState f) {
        if (lastMouseUp is { } mouse && Environment.TickCount64 - mouse.Time < 2000
            && Rectangle.Inflate(f.Bounds, 4, 4).Contains(mouse.At))
            return new Rectangle(mouse.At.X - 1, mouse.At.Y - 9, 2, 18);
        return new Rectangle(f.Bounds.Left + 8, Math.Max(f.Bounds.Top, f.Bounds.Bottom - 26), 2, 18);
    }

    readonly Dictionary<string, string> titles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Titles are cached per app name, ignoring case, including names for which no description was
    /// found.
    /// </summary>
    string Title(string app) => titles.TryGetValue(app, out var cached) ? cached : titles[app] = QuickTitle(app);

    static string QuickTitle(string app) {
        try {
            using var process = Process.GetProcessesByName(app).FirstOrDefault();
            var description = process?.MainModule?.FileVersionInfo.FileDescription;
            // Longer descriptions fall back to the process name.
            if (!string.IsNullOrWhiteSpace(description) && description.Length <= 40) return description.Trim(); // "Slack", "Microsoft Teams"
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
        return app;
    }

    // ----- the service's answers and instructions, to the app

    void Apply(string id, JsonArray edits) =>
        WhenWritable(now => ApplyNow(id, edits, now), () => { Log("not written: the field changed"); Answer(id, new JsonObject { ["ok"] = false }); });

    // What opened the card must be what gets written: abandoned when that field does not come back
    // unchanged within two seconds.
    void WhenWritable(Action<FieldState> run, Action fail) {
        if (sentField is not { } expected) { fail(); return; }
        if (focusCard) GiveBackKeyboard();
        // Writes at once only when the field is still what the card was opened for and our window
        // is not in the foreground, which would otherwise take the keystrokes.
        if (field is { } current && Same(current, expected) && NativeMethods.GetForegroundWindow() != window.Handle) { run(current); return; }
        // an earlier request still waiting fails before this one takes its place
        if (pendingWrite is { } old) old.Fail();
        // The request lives for two seconds from now.
        pendingWrite = (expected.Token, expected.Id, run, fail, Environment.TickCount64 + 2_000);
        // waits for the field to come back into focus unchanged
        var wait = new System.Windows.Forms.Timer { Interval = 100 };
        wait.Tick += (_, _) => {
            // A timer that finds nothing pending stops itself.
            if (pendingWrite is not { } item) { wait.Stop(); wait.Dispose(); return; }
            if (field is { } current && Same(current, expected) && NativeMethods.GetForegroundWindow() != window.Handle) {
                pendingWrite = null;
                wait.Stop();
                wait.Dispose();
                Log("the field came back: writing");
                item.Run(current);
            } else if (Environment.TickCount64 > item.Deadline) {
                pendingWrite = null;
                wait.Stop();
                wait.Dispose();
                item.Fail();
            }
        };
        wait.Start();
    }

    /// <summary>
    /// A field with Id 0 never matches. Otherwise it matches on the same app and identical text,
    /// plus either the same Id or the same non-empty token.
    /// </summary>
    static bool Same(FieldState a, FieldState? b) => b != null && a.Id > 0 && a.App == b.App
        && (a.Id == b.Id || !string.IsNullOrEmpty(a.Token) && a.Token == b.Token) && a.Text == b.Text;

    void ApplyNow(string id, JsonArray edits, FieldState now) {
        var fixes = new List<Fix>();
        var index = 0;
        foreach (var node in edits) {
            if (node is not JsonObject e) continue;
            var start = e["start"]?.GetValue<int>() ?? 0;
            var end = e["end"]?.GetValue<int>() ?? start;
            // Without an "original", the text is read from the field itself. An out-of-range or
            // inverted span reads as "".
            var original = e["original"]?.GetValue<string>()
                ?? (start < 0 || end > now.Text.Length || end < start ? "" : now.Text[start..end]);
            fixes.Add(new Fix($"qa-{index++}", start, end - start, original, e["replacement"]?.GetValue<string>() ?? ""));
        }
        engine.Write(now.Id, now.Version, fixes, result => {
            Log($"wrote {result.Written.Count} of {fixes.Count} change(s) in {now.App}: {result.How}");
            lastSent = ""; // the field's next state is sent again
            // ok holds only when every fix was written. The field's text after the write goes back
            // either way.
            Answer(id, new JsonObject { ["ok"] = result.Written.Count == fixes.Count, ["text"] = result.TextAfter ?? now.Text });
        });
    }

    void Insert(string id, JsonObject message) =>
        WhenWritable(now => InsertNow(id, message, now), () => { Log("not inserted: the field changed"); Answer(id, new JsonObject { ["ok"] = false }); });

    void InsertNow(string id, JsonObject message, FieldState now) {
        // The user's clipboard is saved before the text is placed there for the paste. It is
        // restored 400 ms after the paste reports back.
        var saved = AppClipboard.Save();
        AppClipboard.Set(message["text"]?.GetValue<string>() ?? "", message["html"]?.GetValue<string>());
        // A start beyond the text is clamped to its end.
        var caret = Math.Min(message["start"]?.GetValue<int>() ?? 0, now.Text.Length);
        engine.Paste(now.Id, now.Version, caret, result => {
            var restore = new System.Windows.Forms.Timer { Interval = 400 };
            restore.Tick += (_, _) => { restore.Stop(); restore.Dispose(); AppClipboard.Restore(saved); }; // after the app has read it
            restore.Start();
            // the field's next state is sent again
            lastSent = "";
            Log($"wrote with a prompt in {now.App}: " + (result.Ok ? $"paste, {result.End - result.Start} chars" : "not written"));
            Answer(id, result.Ok
                ? new JsonObject { ["ok"] = true, ["method"] = "paste", ["start"] = result.Start, ["end"] = result.End, ["inserted"] = result.Inserted, ["text"] = result.TextAfter }
                : new JsonObject { ["ok"] = false });
        });
    }

    // ----- the screen boxes of a range in the field, for the page

    void Rects(string id, int start, int end) {
        // An empty list answers when the field is no longer the one the page was told about, or
        // when the range is empty.
        if (sentField is not { } expected || field is not { } live || live.Id != expected.Id || end <= start) {
            Answer(id, new JsonObject { ["rects"] = new JsonArray() }); return;
        }
        engine.Boxes(live.Id, live.Version, [(start, end)], found => Answer(id, new JsonObject {
            ["rects"] = new JsonArray(found.Select(r => (JsonNode?)Page(r)).ToArray())
        }));
    }

    public void Dispose() {
        runtime.Detach(this);
        hooks.Dispose();
        rescan.Dispose();
        enterWait.Dispose();
        pasteWait.Dispose();
        tint.Dispose();
        flash.Dispose();
        view.Dispose();
        window.Dispose();
    }
}
