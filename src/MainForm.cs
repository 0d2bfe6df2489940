using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FoxTrotHelper;

// The application's one window. Close means minimise (the taskbar keeps the app), the fox by
// the clock carries the menu that hides and shows it, and Quit there is the way out. A live
// status strip under Send now shows the game-reported finds, their state (sent ago, waiting,
// could not send), and whether FoxTrot is connected.
internal sealed class MainForm : Form
{
    readonly State _state;
    readonly Sync _sync;
    readonly LiveSender _sender;
    Tray? _tray;
    MeInfo? _me;
    bool _fitting;

    public static readonly Color Ground = Color.FromArgb(22, 42, 43);
    public static readonly Color Card = Color.FromArgb(30, 51, 52);
    public static readonly Color Deep = Color.FromArgb(15, 27, 28);
    public static readonly Color Cream = Color.FromArgb(252, 243, 229);
    public static readonly Color Muted = Color.FromArgb(185, 199, 196);
    public static readonly Color Fox = Color.FromArgb(246, 132, 40);
    public static readonly Color Ink = Color.FromArgb(26, 18, 16);
    public static readonly Color Green = Color.FromArgb(79, 212, 107);
    public static readonly Color Amber = Color.FromArgb(255, 192, 107);

    const string NickHint = "This one name covers every character you play on this PC. Character names are never sent. Leave it empty to show as \"A quiet fox\".";

    // Quit really closes; everything else minimises.
    bool _quitting;
    readonly System.Threading.CancellationTokenSource _stop = new();
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 60_000 };
    DateTime _lastPass = DateTime.MinValue;
    DateTime _lastMe = DateTime.MinValue;

    readonly BadgeCard _badge = new();
    readonly TextBox _nick = new();
    readonly Button _saveNick = new();
    readonly Label _nickMsg = new();
    readonly Label _stage = new();
    readonly Bar _bar = new();
    readonly Button _sendNow = new();
    readonly Label _accounts = new();
    readonly CheckBox _startup = new();
    readonly Label _liveText = new();
    readonly Light _liveLight = new();
    readonly LiveReader _live = new();
    readonly System.Windows.Forms.Timer _liveTick = new() { Interval = 4000 };

    public MainForm(State state, bool minimized, bool pictureOnly = false)
    {
        _state = state;
        _sync = new Sync(state);
        _sender = new LiveSender(state);
        SuspendLayout();
        Text = "FoxTrot Helper";
        // Sizes and positions here are at 96 DPI; AutoScaleMode.Dpi scales them for the screen.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(640, 818);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Ground;
        ForeColor = Cream;
        Font = new Font("Segoe UI", 11F);
        ShowInTaskbar = true;
        // A missing icon resource throws here and the form keeps its default icon; the tray then
        // falls back to the application icon.
        try { Icon = new Icon(typeof(MainForm).Assembly.GetManifestResourceStream("foxtrot.ico")!); }
        catch { }
        if (minimized)
            WindowState = FormWindowState.Minimized;

        // The logo in a picture box over the flat ground.
        var logo = new PictureBox { Location = new Point(24, 20), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(typeof(MainForm).Assembly.GetManifestResourceStream("logo.png")!); }
        catch { }

        var title = new Label { Text = "FoxTrot Helper", Location = new Point(100, 16), AutoSize = true, Font = new Font("Segoe UI Semibold", 20F), ForeColor = Cream };
        var brief = new Label
        {
            Text = "Sends FoxTrot's notes about the game world to helper-site.example, so FoxTrot's map and routes keep getting better.",
            Location = new Point(102, 58),
            Size = new Size(514, 42),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 10F),
        };
        _badge.Location = new Point(24, 108);
        _badge.Size = new Size(592, 170);

        // The leaderboard name: one name covers every character played on this PC.

        var nickLabel = Heading("Your nickname on the leaderboard", 292);
        _nick.Location = new Point(24, 318);
        _nick.Size = new Size(400, 34);
        _nick.MaxLength = 20;
        _nick.BackColor = Deep;
        _nick.ForeColor = Cream;
        _nick.BorderStyle = BorderStyle.FixedSingle;
        _nick.PlaceholderText = "Leave empty to show as \"A quiet fox\"";
        _nick.AccessibleName = "Your nickname on the leaderboard";
        // SuppressKeyPress keeps the Enter from reaching the text box, so it does not beep.
        _nick.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = SaveNick(); } };
        // "Save nickname" beside the field.
        Style(_saveNick, "Save nickname", new Point(436, 316), new Size(180, 36));
        _saveNick.Click += async (_, _) => await SaveNick();
        _nickMsg.Location = new Point(24, 356);
        _nickMsg.Size = new Size(592, 42);
        _nickMsg.ForeColor = Muted;
        _nickMsg.Font = new Font("Segoe UI", 10F);

        var sendingLabel = Heading("Sending", 410);
        _stage.Location = new Point(24, 434);
        _stage.Size = new Size(592, 48);
        _stage.ForeColor = Cream;
        _stage.Text = "Starting…";
        _stage.AccessibleRole = AccessibleRole.StatusBar;   // screen readers announce the ticking
        _bar.Location = new Point(24, 484);
        _bar.Size = new Size(592, 26);

        Style(_sendNow, "Send now", new Point(24, 520), new Size(150, 36));
        _sendNow.Click += async (_, _) => await Pass(manual: true);
        _liveLight.Location = new Point(188, 520);
        _liveLight.Size = new Size(16, 16);
        _liveText.Location = new Point(210, 516);
        _liveText.Size = new Size(406, 46);
        _liveText.ForeColor = Muted;
        _liveText.Font = new Font("Segoe UI", 10F);
        _liveText.AccessibleRole = AccessibleRole.StatusBar;
        _liveText.AccessibleName = "Live from the game";
        _liveText.AutoEllipsis = true;

        var accountsLabel = Heading("Your notes", 572);
        _accounts.Location = new Point(24, 596);
        _accounts.Size = new Size(592, 84);
        _accounts.ForeColor = Cream;
        _accounts.Font = new Font("Segoe UI", 10.5F);

        _startup.Text = "Start with Windows (it waits in the taskbar, with a fox by the clock)";
        _startup.Location = new Point(24, 694);
        _startup.AutoSize = true;
        _startup.ForeColor = Cream;
        _startup.Checked = Startup.IsOn();
        _startup.CheckedChanged += (_, _) =>
        {
            Startup.Set(_startup.Checked);
            _state.StartupChosen = true;     // the choice is made: do not ask at first run
            _state.Save();
        };

        var links = new FlowLayoutPanel { Location = new Point(20, 724), Size = new Size(600, 60), WrapContents = true, BackColor = Color.Transparent };
        links.Controls.Add(Link("Leaderboard", () => Open("https://helper-site.example/leaderboard")));
        links.Controls.Add(Link("What gets sent", () => Open("https://helper-site.example/privacy")));
        links.Controls.Add(Link("Choose game folder", ChooseFolder));
        links.Controls.Add(Link("Open log folder", () => Open(Paths.Logs)));
        links.Controls.Add(Link("Delete what I've sent", async () => await ForgetAll()));
        links.Controls.Add(Link("Hide this window (it keeps sending)", HideWindow));
        var version = new Label
        {
            Text = $"Version {AppInfo.Version} (build {AppInfo.Build}). The X only minimises it. To stop it, choose Quit on the fox by the clock.",
            Location = new Point(24, 788),
            AutoSize = true,
            ForeColor = Muted,
            Font = new Font("Segoe UI", 9.5F),
        };

        Controls.AddRange(new Control[] { logo, title, brief, _badge, nickLabel, _nick, _saveNick, _nickMsg, sendingLabel, _stage, _bar, _sendNow, _liveLight, _liveText, accountsLabel, _accounts, _startup, links, version });
        ResumeLayout(false);
        PerformLayout();

        // Save nickname keeps its right edge and grows for larger type, and the nickname field
        // takes what is left beside it.
        FitNickButton();
        _nick.SizeChanged += (_, _) => FitNickButton();
        // Mono's Windows Forms has no DpiChanged (nor its event args): there the pixel size never changes.
        try { FollowDpi(); } catch (TypeLoadException) { }
        void FollowDpi() => DpiChanged += (_, _) => BeginInvoke(FitNickButton);   // reflow after Windows settles the pixel size

        _nickMsg.Text = NickHint;

        _sync.Stage += (words, frac) => Ui(() => { _stage.Text = words; _bar.Value = frac; });
        _sync.Accounts += lines => Ui(() => _accounts.Text = lines.Count == 0 ? "" : string.Join("\n", lines.Select(l => (l.Good ? "✓  " : "!  ") + l.Label + ": " + l.Text)));

        // The last known numbers, shown at once; a damaged save cannot sink the form.
        if (_state.LastMe != null)
        {
            try { using var doc = System.Text.Json.JsonDocument.Parse(_state.LastMe!); ShowMe(Web.MeFrom(doc.RootElement)); }
            catch { }
        }
        else
        {
            _badge.SetMe(null);
        }

        // The picture build: fixed sample numbers, shown instead of doing anything.
        if (pictureOnly)
        {
            _stage.Text = "Checked at 3:42 PM: nothing new to send. The Helper checks again every minute.";
            _bar.Value = 1.0;
            _accounts.Text = "✓  Your notes: 1,284 notes, sent 3 min ago. FoxTrot clears them the next time you log in.";
            _liveText.Text = "Live from the game: 12 finds today, sent 4 seconds ago.\nLive link: connected, FoxTrot heard from just now.";
            _liveLight.On = Green;
            // The picture build stops here, before the tray, the minute timer's handler and the
            // first pass are wired, so nothing is read or sent.
            return;
        }
        else
        {
            // The reader starts with the saved pause, and SetPaused keeps it in step afterwards.
            _live.Paused = _state.Paused;
            _live.Got += finds =>
            {
                _sender.Add(finds);
                Ui(() => { _tray?.Flash(); ShowLive(); });
                // Not awaited: the reader's event returns at once and the flush finishes in the
                // background, with the current pause passed along.
                _ = _sender.Flush(_state.Paused, _stop.Token);
            };
            _live.Start();
            _liveTick.Tick += async (_, _) => { await _sender.Flush(_state.Paused, _stop.Token); ShowLive(); };
            _liveTick.Start();
        }

        try
        {
            // If the tray cannot be built, _tray stays null. Closing then really exits, and hiding
            // only minimises.
            _tray = new Tray(Icon ?? SystemIcons.Application, TrayNumbers, ShowWindow, ToggleWindow,
                () => Visible, SetPaused, Quit);
            _tray.Paused = _state.Paused;
        }
        catch (Exception e) { Log.Write("tray: " + e.Message); }

        ShowLive();
        _tick.Tick += async (_, _) => await Tick();
        _tick.Start();
        // The first start asks once whether to start with Windows, before the first pass.
        if (!_state.StartupChosen) Shown += (_, _) => AskStartup();
        Shown += async (_, _) => await Pass();

        FormClosing += (_, e) =>
        {
            // Closing keeps the Helper running in the taskbar; Quit on the fox's menu is the
            // way out. With no tray there is nowhere to come back from.
            if (e.CloseReason == CloseReason.UserClosing && !_quitting && _tray != null)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
                return;
            }

            // A real close cancels in-flight sends and requests first. It then stops the timers
            // and releases the reader and tray, and saves the state last.
            _stop.Cancel();
            _tick.Stop();
            _liveTick.Stop();
            _live.Dispose();
            _tray?.Dispose();
            _tray = null;
            _state.Save();
        };
    }

    // "Save nickname" sits level with the field and grows to fit larger type, keeping its
    // right edge; the field takes what is left, with a small gap.
    void FitNickButton()
    {
        // FitNickButtonNow resizes _nick, which raises SizeChanged and calls back here; the flag
        // stops that from looping.
        if (_fitting) return;
        _fitting = true;
        try { FitNickButtonNow(); }
        finally { _fitting = false; }
    }

    void FitNickButtonNow()
    {
        var want = TextRenderer.MeasureText(_saveNick.Text, _saveNick.Font);
        // At least as tall as the field. Under larger type, the text height plus 14 logical pixels
        // of padding wins.
        int h = Math.Max(_nick.Height, want.Height + (int)(14 * AutoScaleFactor.Height));
        _saveNick.Height = h;
        // Centres the button on the field: a button 6 pixels taller than the field sits 3 above
        // its top.
        _saveNick.Top = _nick.Top + (_nick.Height - h) / 2;
        // Taken before the width changes, so the left edge can be moved back and this right edge
        // stays put.
        int right = _saveNick.Right;
        // Only ever widens. The designed width is the floor, and larger type gets its text width
        // plus 28 logical pixels of padding.
        _saveNick.Width = Math.Max(_saveNick.Width, want.Width + (int)(28 * AutoScaleFactor.Width));
        _saveNick.Left = right - _saveNick.Width;
        // At 96 DPI the button's left is 436 and the field starts at 24, so 436 - 24 - 12 leaves
        // the designed 400. The field never drops below 160 logical pixels however wide the button
        // grows.
        _nick.Width = Math.Max((int)(160 * AutoScaleFactor.Width), _saveNick.Left - _nick.Left - (int)(12 * AutoScaleFactor.Width));
    }

    static Label Heading(string text, int y) => new() { Text = text.ToUpperInvariant(), Location = new Point(24, y), AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI Semibold", 9.5F) };

    // The app's button: flat orange with a 2px border that turns cream on keyboard focus.
    static void Style(Button b, string text, Point at, Size size)
    {
        b.Text = text;
        b.Location = at;
        b.Size = size;
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Fox;
        b.ForeColor = Ink;
        b.Font = new Font("Segoe UI Semibold", 11F);
        b.FlatAppearance.BorderColor = Fox;
        b.FlatAppearance.BorderSize = 2;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 154, 69);
        b.Cursor = Cursors.Hand;
        b.Enter += (_, _) => b.FlatAppearance.BorderColor = Cream;
        b.Leave += (_, _) => b.FlatAppearance.BorderColor = Fox;
    }

    static LinkLabel Link(string text, Action go)
    {
        // The visited colour matches the link colour, so links look the same after use.
        var l = new LinkLabel { Text = text, AutoSize = true, LinkColor = Fox, ActiveLinkColor = Cream, VisitedLinkColor = Fox, Font = new Font("Segoe UI", 10.5F), Margin = new Padding(4, 0, 18, 8), TabStop = true };
        l.LinkClicked += (_, _) => go();
        return l;
    }

    static void Open(string target)
    {
        // Since .NET Core, ProcessStartInfo does not use the shell by default, and without
        // UseShellExecute a web address or folder would not open. Failures are logged, not shown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("open: " + e.Message); }
    }

    // Most events already arrive on the window thread, but that is not a guarantee to build on.
    void Ui(Action a)
    {
        // After disposal there is no window to update. BeginInvoke can still throw while the
        // handle is being torn down, and the update is then dropped.
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(a); } catch { } }
        else a();
    }

    async System.Threading.Tasks.Task Tick()
    {
        // Runs once a minute. A full pass happens when notes changed, a retry is due or 15 minutes
        // have gone by; otherwise only the badge is fetched, at most every 30 minutes.
        if (_sync.Changed() || _sync.NeedsRetry || DateTime.Now - _lastPass > TimeSpan.FromMinutes(15))
            await Pass();
        else if (DateTime.Now - _lastMe > TimeSpan.FromMinutes(30))
            await RefreshMe();
    }

    public void ShowWindow()
    {
        if (!Visible) { Show(); ShowInTaskbar = true; }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        // Deliberately opened again: that is the one thing that breaks the remembered hide.
        if (_state.StartHidden) { _state.StartHidden = false; _state.Save(); }
    }

    // A Helper left hidden starts hidden: its first show only makes the window's handle, so the fox
    // by the clock can bring it back (ShowWindow). Without a tray, as HideWindow does, it minimises.
    protected override void SetVisibleCore(bool value)
    {
        if (value && _state.StartHidden && !IsHandleCreated)
        {
            if (_tray == null) WindowState = FormWindowState.Minimized;
            else { CreateHandle(); value = false; }
        }
        base.SetVisibleCore(value);
    }

    // Asked once: the answer is kept whatever it is, so the question never comes again. A changed
    // check box goes through Startup.Set in its own handler; an unchanged one already matches.
    void AskStartup()
    {
        _startup.Checked = MessageBox.Show(this,
            "Start the FoxTrot Helper with Windows? It waits in the taskbar, with a fox by the clock, and keeps sending your notes.",
            "FoxTrot Helper", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        _state.StartupChosen = true;
        _state.Save();
    }

    void HideWindow()
    {
        // With no tray there is nowhere to come back from, so hiding would strand the Helper.
        if (_tray == null) { WindowState = FormWindowState.Minimized; return; }
        Hide();
        // Remembered: a Helper left hidden starts hidden, so the next launch is the tray the
        // person chose rather than a window to close.
        if (!_state.StartHidden) { _state.StartHidden = true; _state.Save(); }
        Log.Write("window: hidden (the fox by the clock brings it back)");
    }

    void Quit()
    {
        _quitting = true;
        Log.Write("quit from the fox by the clock");
        Close();
    }

    void ToggleWindow()
    {
        if (Visible && WindowState != FormWindowState.Minimized) HideWindow();
        else ShowWindow();
    }

    void SetPaused(bool paused)
    {
        // Unchanged requests are ignored, so repeating the same choice adds no save, log line or
        // pass.
        if (_state.Paused == paused) return;
        _state.Paused = paused;
        _state.Save();                      // a crash or forced close must not resume sending
        _live.Paused = paused;
        if (_tray != null) _tray.Paused = paused;
        Log.Write("pause: sending " + (paused ? "paused" : "on again"));
        _stage.Text = paused
            ? "Paused. Nothing is read or sent until you turn sending back on (the fox by the clock)."
            : "Sending is on again.";
        _bar.Value = null;
        ShowLive();
        // Resuming sends at once rather than waiting for the next tick; the pass is not awaited.
        if (!paused) _ = Pass();
    }

    // The link state in one spoken sentence, for the status line and the tray tooltip alike.
    // Connected means FoxTrot was heard from since the game was found.
    string LinkWords() => LinkState().words;

    (string words, Color colour) LinkState()
    {
        // Checked in order: paused wins over everything, then a game that is not running, then
        // whether FoxTrot has been heard from.
        if (_state.Paused) return ("paused", Muted);
        if (!_live.GameRunning) return ("waiting for World of Warcraft to start", Amber);
        // The newer of the two signals counts, and only if it came after the game was found, so a
        // signal from before this game session does not read as connected. These times are treated
        // as UTC, hence UtcNow here and ToLocalTime for the wording.
        var seen = _live.LastStripRead > _live.LastBoxSeen ? _live.LastStripRead : _live.LastBoxSeen;
        if (seen != DateTime.MinValue && seen >= _live.GameFoundAt)
            return (seen > DateTime.UtcNow - TimeSpan.FromSeconds(30)
                ? "connected, FoxTrot heard from just now"
                : "connected, FoxTrot last heard from " + Tray.Ago(seen.ToLocalTime()), Green);
        return ("waiting for FoxTrot; type /reload in the game", Amber);
    }

    TrayNumbers TrayNumbers() =>
        new(_sender.Today, _state.LiveTotal, _me is { Finds: > 0 } me ? me.Finds : null,
            _sender.LastSent, _sender.Waiting, _state.Paused, LinkWords());

    // The live status strip: today's game-reported finds, what became of them, and whether
    // FoxTrot is connected.
    void ShowLive()
    {
        if (IsDisposed) return;
        int today = _sender.Today;
        // One find reads "1 find today" and twelve read "12 finds today". A known send time is
        // shown in place of the waiting count.
        string count = _state.Paused ? "Live from the game: paused."
            : today == 0 ? "Live from the game: nothing yet today."
            : $"Live from the game: {today:N0} find{(today == 1 ? "" : "s")} today" +
                (_sender.LastSent is { } at ? ", sent " + Tray.Ago(at) + "." : _sender.Waiting > 0 ? $", {_sender.Waiting:N0} waiting." : ".");
        var (linkWords, linkColour) = LinkState();
        // Pausing hides any sending problem; the light then follows the link state.
        bool problem = _sender.LastProblem != null && !_state.Paused;
        string detail = problem
            ? "Not sent yet: " + _sender.LastProblem + "; trying again."
            : "Live link: " + linkWords + ".";
        string text = count + "\n" + detail;
        // ShowLive runs every four seconds and after each find, so the label is set only when its
        // words change.
        if (_liveText.Text != text) _liveText.Text = text;
        _liveLight.On = problem ? Color.FromArgb(255, 107, 107) : linkColour;
        _liveLight.AccessibleName = "Live link: " + (problem ? "problem sending" : linkWords);
    }

    async System.Threading.Tasks.Task Pass(bool manual = false)
    {
        if (_state.Paused)
        {
            _stage.Text = "Paused. Nothing is read or sent until you turn sending back on (the fox by the clock).";
            _bar.Value = null;
            return;
        }

        // Stays off until the finally below, so a second click cannot start another pass on top of
        // this one.
        _sendNow.Enabled = false;
        if (manual)
        {
            _sendNow.Text = "Checking…";
            _stage.Text = "Checking your notes for anything new…";
            _bar.Value = null;
        }
        // A manual pass shows its working for at least this long even when nothing is new, so
        // the button never looks ignored.
        var seen = System.Threading.Tasks.Task.Delay(manual ? 700 : 0);
        try
        {
            // The manual pass sends the waiting live finds first, then recomputes the strip,
            // so its result says what the game reported just now.
            if (manual) { await _sender.Flush(_state.Paused, _stop.Token); ShowLive(); }
            int sent = await _sync.RunOnce(_stop.Token);
            _lastPass = DateTime.Now;
            // Awaited after the sync, so a quick manual pass still lasts at least 700 ms in all.
            await seen;
            if (manual && _sync.NothingNew && !IsDisposed)
            {
                var live = _sender.Today;
                _stage.Text = $"Checked at {DateTime.Now:h:mm tt}: nothing new. The game saves FoxTrot's notes when you log out or type /reload" +
                    (live > 0 ? $"; your {live:N0} live find{(live == 1 ? "" : "s")} today already went up." : ".");
                _bar.Value = 1.0;
            }
            // The badge is fetched again whenever something went up, and otherwise at most every
            // 30 minutes.
            if (sent > 0 || DateTime.Now - _lastMe > TimeSpan.FromMinutes(30)) await RefreshMe();
        }
        finally
        {
            if (!IsDisposed) { _sendNow.Enabled = true; _sendNow.Text = "Send now"; }
        }
    }

    async System.Threading.Tasks.Task RefreshMe()
    {
        // Stamped before the request, so a failed request still waits the full 30 minutes before
        // the next timed attempt.
        _lastMe = DateTime.Now;
        try
        {
            var me = await Web.Me(_stop.Token);
            // This cached copy is what the constructor parses at the next start, to show the badge
            // before any request.
            _state.LastMe = System.Text.Json.JsonSerializer.Serialize(new
            {
                nickname = me.Nickname, finds = me.Finds, rank = me.Rank, founding = me.Founding,
                place = me.Place,
                sent = me.Sent, waiting = me.Waiting, lastCheck = me.LastCheck,
            });
            _state.Save();
            Ui(() => ShowMe(me));
        }
        catch (WebFailure e) { Log.Write("me: " + e.Message); }
        catch (OperationCanceledException) { }
    }

    void ShowMe(MeInfo me)
    {
        _me = me;                                    // the tray tooltip's live total
        _badge.SetMe(me);
        // Fills the field only when it is empty and not being typed in, so the server's name never
        // overwrites an edit in progress.
        if (!_nick.Focused && string.IsNullOrEmpty(_nick.Text)) _nick.Text = me.Nickname ?? "";
    }

    // The nickname: empty saves as no nickname and shows as "A quiet fox"; nothing is sent
    // until the person presses Save or Enter.
    async System.Threading.Tasks.Task SaveNick()
    {
        // Spaces around the name are dropped; an empty result is sent as null, which shows as "A
        // quiet fox".
        string typed = _nick.Text.Trim();
        _saveNick.Enabled = false;
        _nickMsg.ForeColor = Muted;
        _nickMsg.Text = "Saving…";
        try
        {
            string? shown = await Web.SetNickname(typed.Length == 0 ? null : typed, _stop.Token);
            // Shows the name the server returned, which may differ from what was typed.
            _nick.Text = shown ?? "";
            _nickMsg.ForeColor = Green;
            _nickMsg.Text = shown == null
                ? "Saved. You show as \"A quiet fox\" on the leaderboard."
                : "Saved. You show as \"" + shown + "\" on the leaderboard, for every character you play on this PC.";
            // Fetches the badge again so it carries the new name.
            await RefreshMe();
        }
        catch (WebFailure e) { _nickMsg.ForeColor = Amber; _nickMsg.Text = e.Message; }
        catch (OperationCanceledException) { }
        finally { if (!IsDisposed) _saveNick.Enabled = true; }
    }

    // --- "Delete what I've sent": the window's remove-everything link ---

    // Asks, then deletes everything this Helper has sent and forgets its key. Sending would
    // begin again with no badge; closing the Helper and uninstalling it stops the sending.
    async System.Threading.Tasks.Task ForgetAll()
    {
        // No is the default button, so pressing Enter alone does not delete.
        var answer = MessageBox.Show(this,
            "This deletes everything this Helper has sent to helper-site.example: your notes, your nickname, your finds and your badge. It cannot be undone.\n\n" +
            "Notes you send after this start fresh, with no badge. To stop sending altogether, close the Helper and uninstall it.\n\n" +
            "Delete everything this Helper has sent?",
            "FoxTrot Helper", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;
        _stage.Text = "Deleting what this Helper has sent…";
        _bar.Value = null;
        try
        {
            // The server delete comes first. The local key and cached badge are dropped only after
            // it succeeds, so a failure leaves both as they were.
            await Web.Forget(_stop.Token);
            HelperKey.Forget();
            _state.LastMe = null;
            _state.Save();
            _nick.Text = "";
            _nickMsg.Text = NickHint;
            _me = null;
            _badge.SetMe(null);
            _stage.Text = "Deleted. Everything this Helper had sent is gone from helper-site.example.";
            Log.Write("forget: deleted everything this Helper had sent");
        }
        catch (WebFailure e) { _stage.Text = "Could not delete just now: " + e.Message + ". Nothing was changed; please try again."; }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// async void because the link takes a plain Action. A pass runs straight after a folder is
    /// accepted.
    /// </summary>
    async void ChooseFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "Choose your World of Warcraft folder (the one with the game in it, or its WTF folder's parent)", UseDescriptionForTitle = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var chosen = dlg.SelectedPath;
        // A folder is accepted only if Game.GameFolders finds at least one game folder there.
        if (Game.GameFolders(chosen).Count == 0)
        {
            MessageBox.Show(this, "That folder does not look like World of Warcraft: there is no WTF folder in it or just below it.",
                "FoxTrot Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _state.GameFolder = chosen;
        _state.Save();
        Log.Write("folder: game folder chosen by hand");
        await Pass();
    }
}
