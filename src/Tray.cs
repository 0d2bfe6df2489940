/*
 * Shows the helper in the notification area: a NotifyIcon whose menu holds disabled text lines,
 * shell-opened links, a pause toggle and Quit. Numbers are pulled from a callback rather than
 * pushed in. The menu text refreshes at construction, when the menu opens and when pause flips,
 * and the hover text also refreshes every five seconds. Flash alternates the normal icon with a
 * copy that carries a green dot, built once at construction. Dispose releases the timers, icon and
 * menu, and frees the dot icon's native handle, but leaves the caller's icon alone.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace FoxTrotHelper;

// What the tray icon quotes.
sealed record TrayNumbers(int Today, long Total, int? Checked, DateTime? LastSent,
    int Waiting, bool Paused, string Link);

// The tray icon and its menu. The menu refreshes its numbers each time it
// opens, the hover text every five seconds, and a finished pass flashes the
// icon with a dot.
sealed class Tray : IDisposable
{
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);

    readonly NotifyIcon _icon = new();
    readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// Each tick toggles the icon, so nine ticks last about two seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer _flash = new() { Interval = 220 };
    readonly System.Windows.Forms.Timer _hover = new() { Interval = 5000 };
    readonly Icon _normal, _lit;
    /// <summary>
    /// Kept so Dispose can free the native icon behind _lit.
    /// </summary>
    readonly IntPtr _litHandle;
    /// <summary>
    /// Disabled items serve as read-only text lines.
    /// </summary>
    readonly ToolStripMenuItem _today = Info(), _checked = Info(), _sent = Info();
    readonly ToolStripMenuItem _link = Info(), _showHide;
    readonly ToolStripMenuItem _pause = new("Pause sending") { CheckOnClick = true };
    /// <summary>
    /// Called again on every refresh, so the menu always shows current values.
    /// </summary>
    readonly Func<TrayNumbers> _numbers;
    readonly Func<bool> _windowShown;
    /// <summary>
    /// Ticks left in the current flash; odd counts show the lit icon.
    /// </summary>
    int _flashes;

    public Tray(Icon icon, Func<TrayNumbers> numbers, Action openWindow, Action toggleWindow,
        Func<bool> windowShown, Action<bool> pause, Action quit)
    {
        _windowShown = windowShown;
        _showHide = Item("Hide the FoxTrot Helper window", toggleWindow, bold: true);
        _numbers = numbers;
        _normal = icon;
        (_lit, _litHandle) = Lit(icon);
        _menu.Font = new Font("Segoe UI", 11);
        _menu.ShowImageMargin = false;
        _menu.Items.AddRange(new ToolStripItem[] { _today, _checked, _sent, _link, new ToolStripSeparator() });
        _menu.Items.Add(_showHide);
        _menu.Items.Add(Item("Open notes-site.example", () => Open("https://notes-site.example")));
        _menu.Items.Add(Item("See live finds", () => Open("https://notes-site.example/live")));
        _menu.Items.Add(Item("See the leaderboard", () => Open("https://notes-site.example/leaderboard")));
        _menu.Items.Add(new ToolStripSeparator());
        // The callback runs first, then Refresh, so the sending line reads "paused" at once.
        _pause.CheckedChanged += (_, _) => { pause(_pause.Checked); Refresh(); };
        _menu.Items.Add(_pause);
        _menu.Items.Add(Item("Quit", quit));
        _menu.Opening += (_, _) => Refresh();
        _icon.Icon = _normal;
        _icon.ContextMenuStrip = _menu;
        _icon.Text = "FoxTrot Helper";
        _icon.DoubleClick += (_, _) => openWindow();
        // A single left click opens the window as well as a double-click, and right clicks are
        // left to the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) openWindow(); };
        _icon.Visible = true;
        _flash.Tick += (_, _) =>
        {
            _flashes--;
            _icon.Icon = _flashes % 2 == 1 ? _lit : _normal;
            if (_flashes <= 0) { _flash.Stop(); _icon.Icon = _normal; }
        };
        _hover.Tick += (_, _) => RefreshHover();
        _hover.Start();
        Refresh();
    }

    // Keeps the menu's Pause check in step when pausing is set elsewhere.
    public bool Paused { set { if (_pause.Checked != value) _pause.Checked = value; } }

    // Flashes the icon for a few seconds: a pass just finished.
    public void Flash()
    {
        // Nine ticks starting lit: the icon is lit at 7, 5, 3 and 1, then goes back to normal at 0
        // and the timer stops.
        _flashes = 9;
        _icon.Icon = _lit;
        _flash.Start();
        RefreshHover();
    }

    public void Refresh()
    {
        var n = _numbers();
        _today.Text = $"Live finds today: {n.Today:N0}  (in all: {n.Total:N0})";
        // Null means no figure yet, so a placeholder line is shown instead of zero.
        _checked.Text = n.Checked is { } c ? $"Checked finds on the leaderboard: {c:N0}"
                                           : "Checked finds: after the first weekly check";
        // Paused wins over everything else, then the last-sent time, then the waiting count.
        _sent.Text = n.Paused ? "Sending is paused"
                   : n.LastSent is { } at ? "Last sent: " + Ago(at) + (n.Waiting > 0 ? $"  ({n.Waiting:N0} waiting)" : "")
                   : n.Waiting > 0 ? $"{n.Waiting:N0} waiting to send" : "Nothing sent live yet";
        _link.Text = "Live link: " + n.Link;
        _showHide.Text = _windowShown() ? "Hide the FoxTrot Helper window" : "Show the FoxTrot Helper window";
        RefreshHover();
    }

    // Windows tooltips are 127 characters long, no more.
    void RefreshHover()
    {
        var n = _numbers();
        string text = n.Paused ? "FoxTrot Helper: sending paused"
            : n.Today != 0 ? $"FoxTrot Helper: {n.Today:N0} find{(n.Today == 1 ? "" : "s")} received today"
                + (n.LastSent is { } at ? ", sent " + Ago(at) : "")
            : "FoxTrot Helper: no finds from the game yet today";
        // Longer text is cut to its first 127 characters.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    /// <summary>
    /// Takes local time, unlike Sync.Ago, which takes UTC; Sync sets LastSent from DateTime.Now.
    /// </summary>
    internal static string Ago(DateTime local)
    {
        var seconds = (DateTime.Now - local).TotalSeconds;
        // For example, 3 seconds gives "just now", 45 gives "45 seconds ago", 90 gives "a minute
        // ago" and 600 gives "10 minutes ago". From an hour on it shows the clock time with no
        // date.
        if (seconds < 5) return "just now";
        if (seconds < 60) return $"{(int)seconds} seconds ago";
        if (seconds < 120) return "a minute ago";
        if (seconds < 3600) return $"{(int)(seconds / 60)} minutes ago";
        return local.ToString("h:mm tt");
    }

    static ToolStripMenuItem Info() => new() { Enabled = false };

    static ToolStripMenuItem Item(string text, Action go, bool bold = false)
    {
        var item = new ToolStripMenuItem(text);
        if (bold) item.Font = new Font("Segoe UI Semibold", 11);
        item.Click += (_, _) => go();
        return item;
    }

    static void Open(string target)
    {
        // Shell execute hands the target to the system's default handler. Failures are logged and
        // never thrown into the menu click.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("open: " + e.Message); }
    }

    // The icon plus a dark-ringed green dot. GetHicon copies, so both icons
    // hand their own handles back; the bitmap is done with once they exist.
    static (Icon icon, IntPtr handle) Lit(Icon icon)
    {
        var size = System.Windows.Forms.SystemInformation.SmallIconSize;
        using var small = new Icon(icon, size);
        using var canvas = small.ToBitmap();
        using (var g = Graphics.FromImage(canvas))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // For a 16-pixel icon, d is 8: the dot is 7×7 at (8,8), and the inflated ring covers
            // 9×9 from (7,7) to leave a dark border.
            int d = Math.Max(7, canvas.Width / 2);
            var dot = new Rectangle(canvas.Width - d, canvas.Height - d, d - 1, d - 1);
            using var ring = new SolidBrush(MainForm.Deep);
            using var fill = new SolidBrush(MainForm.Green);
            g.FillEllipse(ring, Rectangle.Inflate(dot, 1, 1));
            g.FillEllipse(fill, dot);
        }
        var handle = canvas.GetHicon();
        return (Icon.FromHandle(handle), handle);
    }

    public void Dispose()
    {
        // The timers stop first, so no tick touches the icon after it is disposed.
        _flash.Dispose(); _hover.Dispose();
        _icon.Visible = false; _icon.Dispose(); _menu.Dispose();
        _lit.Dispose();
        // Mono has no user32 to free it with.
        try { DestroyIcon(_litHandle); } catch (EntryPointNotFoundException) { }
    }
}
