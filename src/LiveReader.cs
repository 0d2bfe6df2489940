using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Timer = System.Threading.Timer;

namespace FoxTrotHelper;

/// <summary>
/// Watches the game window for the strip FoxTrot draws and turns it back into finds. The strip is
/// a grid of cells 64 wide, each cell holding three channels (R, G, B) at four levels each. Only
/// pixels already on screen are read.
///
/// The box is found by its green/red/blue marker squares and then read on every tick from that
/// spot. When it stops matching, the whole window is captured and scanned again, at most once a
/// second while the game is in front and every three seconds otherwise.
///
/// After eight magic cells come the seq, the data length and a checksum over both and the data.
/// A strip is accepted only when the checksum matches.
/// </summary>
internal sealed class LiveReader : IDisposable
{
    /// <summary>
    /// Cols × Rows gives 512 cells. The marks sit MarkRow squares below the box top, and MarkRight
    /// = 61 puts the right mark's three squares in columns 61 to 63. A BoxW × BoxH box in squares
    /// covers both the strip and the marks.
    /// </summary>
    public const int Cols = 64, Rows = 8, MarkRow = 10, MarkRight = Cols - 3, BoxW = 64, BoxH = 11;
    /// <summary>
    /// Data starts at cell 14, after the 8 magic cells, seq (8), len (9, 10) and check (11 to 13).
    /// </summary>
    const int Header = 14;
    // Record id for a batch of finds.
    const byte RecFinds = 30;

    /// <summary>When true nothing is read and the game window is forgotten.</summary>
    public bool Paused { get; set; }

    /// <summary>When the current game window was first found; MaxValue before one is found.</summary>
    public DateTime GameFoundAt { get; private set; } = DateTime.MaxValue;

    /// <summary>Whether the game's window is currently found, for the status panel.</summary>
    public bool GameRunning => _window != IntPtr.Zero;

    /// <summary>When the marker squares last matched. MinValue before one has been seen.</summary>
    public DateTime LastBoxSeen { get; private set; } = DateTime.MinValue;

    /// <summary>When a strip last decoded and passed its checksum. MinValue before one has been read.</summary>
    public DateTime LastStripRead { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Raised on the timer's thread-pool thread, not on the UI thread.
    /// </summary>
    public event Action<IReadOnlyList<LiveFind>>? Got;

    readonly Timer _timer;
    int _busy;
    IntPtr _window;
    Point? _box;
    Bitmap? _full, _small;
    int[] _fullPx = Array.Empty<int>(), _smallPx = Array.Empty<int>();
    DateTime _nextWindowLook = DateTime.MinValue, _nextScan = DateTime.MinValue;
    int _sq = 2;
    IntPtr _lastGame;
    readonly Dictionary<string, DateTime> _recent = new();

    // the eight cells every strip starts with, as R, G, B levels
    static readonly (int, int, int)[] Magic = { (3, 1, 0), (0, 1, 3), (0, 0, 0), (3, 3, 3), (1, 1, 1), (2, 2, 2), (3, 1, 0), (0, 1, 3) };

    public LiveReader()
    {
        _timer = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// The first tick comes after 1 s, then one every 66 ms, about 15 a second.
    /// </summary>
    public void Start() => _timer.Change(1000, 66);

    void Poll()
    {
        // The timer fires again even while a tick is still running. Overlapping ticks are dropped,
        // because they would share the capture buffers and _box.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return;
        try
        {
            if (Paused)
            {
                // Clearing the handle also hides the game from GameRunning. After a pause, any
                // window found compares unequal to zero, so _box is reset and searched again.
                _window = IntPtr.Zero;
                return;
            }
            var now = DateTime.UtcNow;
            // The window is looked up every 3 s, or at once when the held handle is no longer a
            // window.
            if (now >= _nextWindowLook || (_window != IntPtr.Zero && !IsWindow(_window)))
            {
                _nextWindowLook = now.AddSeconds(3);
                var w = FindGameWindow();
                if (w != _window)
                {
                    _window = w;
                    _box = null;
                }
                // _lastGame outlives a pause. GameFoundAt therefore moves only when a different
                // window appears, not when the same one is found again.
                if (w != IntPtr.Zero && w != _lastGame)
                {
                    _lastGame = w;
                    GameFoundAt = now;
                }
            }
            if (_window == IntPtr.Zero || IsIconic(_window))
                return;
            // (0,0) mapped to the screen is the client area's top-left. Box positions are
            // therefore client coordinates.
            POINT origin = new();
            if (!ClientToScreen(_window, ref origin) || !GetClientRect(_window, out var rc) || rc.Right <= 0 || rc.Bottom <= 0)
                return;

            // The small capture starts at the box's top-left, so its marks are MarkRow squares
            // down at x 0.
            if (_box is Point at && CaptureBox(origin, at) && MarksAt(_smallPx, _small!.Width, _small.Height, 0, MarkRow * _sq, _sq))
            {
                LastBoxSeen = now;
                if (ReadStrip(_smallPx, _small.Width, _small.Height, _sq) is (int seqB, byte[] dataB))
                    Handle(seqB, dataB);
                return;
            }
            // Scanning the whole window is costly, so it is done only when the box no longer matches,
            // at most once a second, or every three seconds while the game is in the background.
            if (now < _nextScan)
                return;
            // The next scan is scheduled before capturing, so a failed capture still waits out the
            // interval.
            _nextScan = now.AddSeconds(GetForegroundWindow() == _window ? 1 : 3);
            if (!CaptureFull(origin, rc.Right, rc.Bottom))
                return;
            if (Find(_fullPx, _full!.Width, _full.Height) is (Point p, int q))
            {
                if (_box != p || _sq != q)
                    Log.Write($"live: FoxTrot's box found at {p.X},{p.Y} ({q} px squares)");
                _box = p;
                _sq = q;
                LastBoxSeen = now;
                if (ReadStrip(_fullPx, _full.Width, _full.Height, _sq, p.X, p.Y) is (int seqF, byte[] dataF))
                    Handle(seqF, dataF);
            }
        }
        catch (Exception e)
        {
            Log.Write("live: " + e.Message);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    void Handle(int seq, byte[] data)
    {
        // One strip stays on screen for many ticks. Seq plus a hash of the data identifies it, so
        // a reused seq with different data still counts as new.
        var key = seq + ":" + Convert.ToHexString(SHA1.HashData(data));
        var now = DateTime.UtcNow;
        // Anything that reaches here has passed the checksum, so the strip was read whole.
        LastStripRead = now;
        lock (_recent)
        {
            if (_recent.TryGetValue(key, out var t) && now - t < TimeSpan.FromSeconds(30))
                return;
            _recent[key] = now;
            // Pruning starts only above 200 entries and drops those older than a minute. The map
            // may stay above 200 when all of them are recent.
            if (_recent.Count > 200)
                foreach (var k in _recent.Where(kv => now - kv.Value > TimeSpan.FromMinutes(1)).Select(kv => kv.Key).ToList())
                    _recent.Remove(k);
        }
        var finds = Parse(data);
        if (finds.Count > 0)
            Got?.Invoke(finds);
    }

    // ---- the strip's corner, pixel by pixel ----

    bool CaptureBox(POINT origin, Point at)
    {
        // The capture covers the box plus a margin of 2 squares and 4 pixels. For example, sq 2
        // gives 136 × 28 pixels.
        int w = (BoxW + 2) * _sq + 4, h = (BoxH + 1) * _sq + 4;
        if (_small is null || _small.Width != w || _small.Height != h)
        {
            _small?.Dispose();
            _small = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            _smallPx = new int[w * h];
        }
        return Grab(_small, _smallPx, origin.X + at.X, origin.Y + at.Y);
    }

    bool CaptureFull(POINT origin, int w, int h)
    {
        if (_full is null || _full.Width != w || _full.Height != h)
        {
            _full?.Dispose();
            _full = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            _fullPx = new int[w * h];
        }
        return Grab(_full, _fullPx, origin.X, origin.Y);
    }

    static bool Grab(Bitmap bmp, int[] px, int x, int y)
    {
        try
        {
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(x, y, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
            var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // Format32bppArgb rows have no padding, so the stride is width × 4 and one copy fills
            // px.
            try { Marshal.Copy(d.Scan0, px, 0, px.Length); }
            finally { bmp.UnlockBits(d); }
            return true;
        }
        catch
        {
            return false;   // CopyFromScreen fails when a UAC prompt is on the secure desktop
        }
    }

    /// <summary>
    /// With Format32bppArgb read as int, red is bits 16-23, green 8-15 and blue 0-7. The 60/200
    /// thresholds allow for some colour shift.
    /// </summary>
    static bool Green(int c) => ((c >> 16) & 255) < 60 && ((c >> 8) & 255) > 200 && (c & 255) < 60;
    static bool Red(int c) => ((c >> 16) & 255) > 200 && ((c >> 8) & 255) < 60 && (c & 255) < 60;
    static bool Blue(int c) => ((c >> 16) & 255) < 60 && ((c >> 8) & 255) < 60 && (c & 255) > 200;

    /// <summary>
    /// Scans a whole window capture for the marker squares and returns the box's top-left corner and
    /// the size of its squares, taken from the width of the first green run (2 to 8 pixels).
    /// </summary>
    internal static (Point at, int sq)? Find(int[] px, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            int o = y * w;
            for (int x = 0; x < w; x++)
            {
                // Pixels with a green neighbour to the left or above are skipped. Each run is then
                // tested only from its top-left.
                if (!Green(px[o + x]) || (x > 0 && Green(px[o + x - 1])) || (y > 0 && Green(px[o - w + x])))
                    continue;       // count each run once, at its top-left corner
                int len = 1;
                // Counting stops at 9, so a run longer than 8 is rejected without walking all of
                // it.
                while (x + len < w && len < 9 && Green(px[o + x + len]))
                    len++;
                if (len < 2 || len > 8)
                    continue;
                if (!MarksAt(px, w, h, x, y, len))
                    continue;
                // The marks sit MarkRow squares below the box top. For example, green found at y
                // 150 with 3 px squares gives a box top of 150 − 30 = 120.
                int yy = y - MarkRow * len;
                if (yy >= 0)
                    return (new Point(x, yy), len);
            }
        }
        return null;
    }

    /// <summary>A box counts only when both its marks, at the left and at MarkRight, show a green,
    /// a red and a blue square in that order.</summary>
    internal static bool MarksAt(int[] px, int w, int h, int x, int y, int sq)
        => Mark(px, w, h, x, y, sq) && Mark(px, w, h, x + MarkRight * sq, y, sq);

    static bool Mark(int[] px, int w, int h, int x, int y, int sq)
    {
        int off = sq / 2;       // the middle of each square
        if (x < 0 || y < 0 || x + 3 * sq > w || y + sq > h)
            return false;
        int o = (y + off) * w;
        return Green(px[o + x + off]) && Red(px[o + x + sq + off]) && Blue(px[o + x + 2 * sq + off]);
    }

    /// <summary>The average colour near the middle of cell i, or (-1,-1,-1) when that falls outside
    /// the capture.</summary>
    static (int a, int b, int c) Sample(int[] px, int w, int h, int sq, int ox, int oy, int i)
    {
        // Cells are numbered row by row. For example, cell 70 is column 6, row 1.
        int x = ox + i % Cols * sq, y = oy + i / Cols * sq;
        // The block runs from inset to sq/2 inclusive, so it always holds at least one pixel and n
        // is never zero. sq 2 reads pixel (1,1); sq 4 and sq 8 each read a 2×2 block.
        int inset = sq >= 4 ? sq / 2 - 1 : sq / 2;      // clear of the antialiased edge
        int r = 0, g = 0, b = 0, n = 0;
        for (int yy = y + inset; yy <= y + sq / 2; yy++)
            for (int xx = x + inset; xx <= x + sq / 2; xx++)
            {
                if (xx < 0 || yy < 0 || xx >= w || yy >= h)
                    return (-1, -1, -1);
                int c = px[yy * w + xx];
                r += (c >> 16) & 255; g += (c >> 8) & 255; b += c & 255; n++;
            }
        return (r / n, g / n, b / n);
    }

    /// <summary>Reads the strip at (ox, oy). Magic cells 2 to 5 show what levels 0, 3, 1 and 2 look
    /// like in each channel on this screen; every cell is then read as the nearest level. After the
    /// magic come the seq, the data length and a mod-255 checksum over both and the data, and the
    /// strip is returned only when that checksum matches.</summary>
    internal static (int seq, byte[] data)? ReadStrip(int[] px, int w, int h, int sq, int ox = 0, int oy = 0)
    {
        // Magic cells 2 and 3 are (0,0,0) and (3,3,3). They must look dark and bright in every
        // channel, or this is not a strip.
        var low = Sample(px, w, h, sq, ox, oy, 2);
        var high = Sample(px, w, h, sq, ox, oy, 3);
        if (low.a < 0 || high.a < 0)
            return null;
        if (low.a > 90 || low.b > 90 || low.c > 90 || high.a < 160 || high.b < 160 || high.c < 160)
            return null;
        var one = Sample(px, w, h, sq, ox, oy, 4);
        var two = Sample(px, w, h, sq, ox, oy, 5);
        // levels[ch][k] is how level k looks in channel ch on this screen. Cells 4 and 5 supply
        // levels 1 and 2.
        var levels = new[]
        {
            new[] { low.a, one.a, two.a, high.a },
            new[] { low.b, one.b, two.b, high.b },
            new[] { low.c, one.c, two.c, high.c },
        };
        int Level(int ch, int x)
        {
            var v = levels[ch];
            int best = 0;
            // Strict < means a tie keeps the lower level.
            for (int band = 1; band < 4; band++)
                if (Math.Abs(x - v[band]) < Math.Abs(x - v[best]))
                    best = band;
            return best;
        }
        int Cell(int i)
        {
            var (a, b, c) = Sample(px, w, h, sq, ox, oy, i);
            // Each cell is 0..63, R × 16 + G × 4 + B. For example, (3,1,0) gives 52.
            return a < 0 ? -1 : Level(0, a) * 16 + Level(1, b) * 4 + Level(2, c);
        }
        // Each level must be at least 21 above the one below it. Closer levels would make the
        // nearest-level choice unreliable.
        foreach (var v in levels)
            if (v[0] + 20 >= v[1] || v[1] + 20 >= v[2] || v[2] + 20 >= v[3])
                return null;
        for (int m = 0; m < Magic.Length; m++)
        {
            var (mr, mg, mb) = Magic[m];
            if (Cell(m) != mr * 16 + mg * 4 + mb)
                return null;
        }
        // Multi-cell numbers are base 64, highest cell first. For example, cells 1 and 5 give len
        // 69.
        int seq = Cell(8), len = Cell(9) * Cols + Cell(10), check = Cell(11) * Cols * Cols + Cell(12) * Cols + Cell(13);
        // 372 bytes take 124 groups of 4 cells. 14 + 496 = 510 fits in 512 cells, while 373 bytes
        // would need 514.
        if (seq < 0 || len <= 0 || len > 372)
            return null;
        var data = new byte[len];
        for (int j = 0, o = Header; j < len; j += 3, o += 4)
        {
            // Four 6-bit cells carry 24 bits, or three bytes. For example, 0x41 0x42 0x43 becomes
            // cells 16, 20, 9, 3.
            int n = Cell(o) * Cols * Cols * Cols + Cell(o + 1) * Cols * Cols + Cell(o + 2) * Cols + Cell(o + 3);
            if (n < 0)
                return null;
            data[j] = (byte)(n >> 16);
            // The last group may hold only one or two bytes. Its unused low bits are ignored.
            if (j + 1 < len)
                data[j + 1] = (byte)(n >> 8);
            if (j + 2 < len)
                data[j + 2] = (byte)n;
        }
        // These are Fletcher-style running sums mod 255, so a swap of two bytes changes sum2.
        int sum1 = 0, sum2 = 0;
        void Add(int x)
        {
            sum1 = (sum1 + x) % 255;
            sum2 = (sum2 + sum1) % 255;
        }
        Add(seq);
        // len goes in as two bytes, high byte first.
        Add(len >> 8);
        Add(len & 255);
        foreach (var d in data)
            Add(d);
        // sum2 sits above sum1. For example, sum1 7 and sum2 20 give 5127, which is always below
        // 64³.
        if (check != sum2 * 256 + sum1)
            return null;
        return (seq, data);
    }

    /// <summary>Turns a verified strip's bytes into finds. A finds record is UTF-8 lines after its
    /// id byte: a z= line sets the zone for the lines after it, v= lines are skipped, and every other
    /// line of at least two fields is a find.</summary>
    internal static List<LiveFind> Parse(byte[] d)
    {
        var list = new List<LiveFind>();
        // A record needs its id byte and at least one byte of text.
        if (d.Length < 2 || d[0] != RecFinds)
            return list;
        string? zone = null;
        foreach (var l in Encoding.UTF8.GetString(d, 1, d.Length - 1).Split('\n'))
        {
            var s = l.TrimEnd('\r');
            if (s.Length == 0)
                continue;
            if (s.StartsWith("z=", StringComparison.Ordinal))
            {
                zone = s[2..].Trim();
                // An empty z= line clears the zone.
                if (zone.Length == 0)
                    zone = null;
                continue;
            }
            if (s.StartsWith("v=", StringComparison.Ordinal))
                continue;
            var f = s.Split('|');
            // two to four fields, the last two optional; a "hi" line is not a find
            if (f.Length >= 2 && f[0].Length > 0 && f[1].Length > 0 && f[0] != "hi")
            {
                // A blank item or an unparseable count becomes null rather than dropping the find.
                var item = f.Length > 2 && f[2].Trim().Length > 0 ? f[2].Trim() : null;
                long? count = f.Length > 3 && long.TryParse(f[3], out var n) ? n : null;
                list.Add(new LiveFind(f[0], f[1], item, count, zone));
            }
        }
        return list;
    }

    // ---- finding the game window ----

    static IntPtr FindGameWindow()
    {
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // The first process whose name starts with "Wow" and that has a main window wins.
                if (!p.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase))
                    continue;
                var h = p.MainWindowHandle;
                if (h != IntPtr.Zero)
                    return h;
            }
            catch { }       // access denied on some processes
            finally
            {
                // Every enumerated process is disposed, skipped ones included.
                p.Dispose();
            }
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        _timer.Dispose();
        // A tick still running keeps the bitmaps until it ends; none starts after this.
        SpinWait.SpinUntil(() => Interlocked.Exchange(ref _busy, 1) == 0);
        _full?.Dispose();
        _small?.Dispose();
    }

    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hWnd, ref POINT p);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }
}
