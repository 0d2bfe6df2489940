/*
 * Starts the program in one of two ways. If the first argument names a diagnostic command, it runs
 * that command against the parent console and returns its exit code, or 2 if it throws. Otherwise
 * a named mutex allows one windowed instance per session. A later start signals a named event
 * instead, and a background thread in the running instance turns that signal into showing its
 * window.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FoxTrotHelper;

static class Program
{
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);

    [STAThread]
    static int Main(string[] args)
    {
        // Only the first argument selects a command. "--minimized" is looked for anywhere in the
        // arguments later on.
        var diagnostic = args.Length > 0 && args[0] is "--test" or "--dump" or "--picture" or "--once";
        if (diagnostic)
        {
            // Attach to the parent's console for any diagnostic command, so the output appears there.
            // Mono has no kernel32: there the output already goes to the console it was started from.
            try { AttachConsole(-1); } catch (EntryPointNotFoundException) { }
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.WriteLine();
            try
            {
                // "--picture" reaches the default arm, where the second argument is the output
                // file and the third is an optional sample name.
                return args[0] switch
                {
                    "--test" => SelfTest.Run(),
                    "--dump" => Dump(args.Length > 1 ? args[1] : "foxtrot-payload.json"),
                    "--once" => Once(),
                    _ => Picture(args.Length > 1 ? args[1] : "helper-window.png", args.Length > 2 ? args[2] : null),
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FAILED: {ex}");
                // Exit code 2 marks a thrown failure, apart from the 1 that the commands return
                // themselves.
                return 2;
            }
        }

        // first is true only for the process that created the mutex. That process keeps it owned
        // until the finally block disposes it, so every later start sees false.
        var once = new System.Threading.Mutex(true, "Local\\FoxTrotHelper.One", out var first);
        try
        {
            // A second start wakes the one already running.
            using var wake = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\FoxTrotHelper.Show");
            // Both processes open the same named auto-reset event, so each Set releases one wait.
            if (!first)
            {
                wake.Set();
                return 0;
            }

            // These three handlers log crashes from the window thread, from other threads and from
            // unobserved tasks. Marking a task exception observed stops it from being raised any
            // further.
            Application.ThreadException += (_, e) => Log.Write("crash (window): " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("crash: " + e.ExceptionObject);
            TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("crash (task): " + e.Exception); e.SetObserved(); };
            // The DPI mode has to be set before any window is created.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log.Write($"start: {AppInfo.Name} {AppInfo.Version} (build {AppInfo.Build})");
            var state = State.Load();
            using var form = new MainForm(state, args.Contains("--minimized"));

            // A second start wakes this window (from the tray, or a fresh launch): the one Helper, restored and focused.
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    // The wait blocks until another start calls Set. Any exception ends the
                    // thread.
                    try { wake.WaitOne(); }
                    catch { return; }
                    // BeginInvoke runs ShowWindow on the UI thread. Once the form is gone it
                    // throws, which ends the loop. Being a background thread, it does not keep the
                    // process alive after Run returns.
                    try { form.BeginInvoke(form.ShowWindow); }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
            Application.Run(form);
            Log.Write("stop: closed");
            return 0;
        }
        finally
        {
            once?.Dispose();
        }
    }

    private static int Dump(string outFile)
    {
        var notes = Game.GameFolders(State.Load().GameFolder);
        Console.WriteLine("game folders: " + string.Join(" | ", notes));
        var files = Game.NotesFiles(notes);
        Console.WriteLine("add-on folders: " + string.Join(" | ", Game.AddonFolders(notes)));
        if (files.Count == 0)
        {
            Console.WriteLine("no FoxTrot notes found");
            return 1;
        }

        for (var i = 0; i < files.Count; i++)
        {
            var set = Game.Read(files[i], $"Account {i + 1}");
            Console.WriteLine($"{set.Label}: id={set.Id} batch={set.Batch} saved={set.Saved} on={set.On} notes={set.Count} problem={set.Problem ?? "none"}");
            // Only files read without a problem and holding notes are written out.
            if (set.Problem == null && set.Notes != null)
            {
                var json = Game.Payload(set);
                // With a single file the given name is used as it is. With several,
                // "foxtrot-payload.json" becomes "foxtrot-payload-1.json",
                // "foxtrot-payload-2.json" and so on.
                var name = files.Count == 1 ? outFile : Path.ChangeExtension(outFile, null) + $"-{i + 1}.json";
                File.WriteAllBytes(name, json);
                Console.WriteLine($"  wrote {name}: {json.Length:N0} bytes, {Web.Gzip(json).Length:N0} packed");
            }
        }

        return 0;
    }

    /// <summary>One sync, once, loudly: what happened, and what the site now says about "me".</summary>
    private static int Once()
    {
        var state = State.Load();
        var sync = new Sync(state);
        // Starting at -1 ensures the first stage that carries a fraction always prints.
        double? lastShown = -1;
        sync.Stage += (what, f) =>
        {
            // Fractions are rounded to one decimal, so 0.42 and 0.44 both round to 0.4 and only
            // the first of them prints. A stage without a fraction always prints.
            var shown = f is { } sent ? Math.Round(sent, 1) : (double?)null;
            if (shown != lastShown || f is null)
            {
                Console.WriteLine("  stage: " + what);
                lastShown = shown;
            }
        };
        sync.Accounts += lines =>
        {
            foreach (var l in lines)
            {
                Console.WriteLine($"  {(l.Good ? "ok" : "!!")} {l.Label}: {l.Text}");
            }
        };
        // Blocks on the asynchronous sync and gets back the number of batches sent.
        var sent = sync.RunOnce(CancellationToken.None).GetAwaiter().GetResult();
        Console.WriteLine($"sent {sent} batch(es)");
        try
        {
            // Failing to fetch "me" is printed but does not change the exit code.
            var me = Web.Me(CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine($"me: finds={me.Finds} rank={me.Rank ?? "none"} founding={me.Founding} place={me.Place?.ToString() ?? "none"} sent={me.Sent} waiting={me.Waiting}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("me: " + ex.Message);
        }

        // The exit code is 1 when the sync reports that it needs a retry.
        return sync.NeedsRetry ? 1 : 0;
    }

    /// <summary>Render the Helper window to a PNG, headless, to check the window's look.</summary>
    private static int Picture(string outFile, string? sample)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        var state = new State { StartupChosen = true };

        // --picture FILE [sample]: show a signed-in member: founding (Tracker), trailblazer, or a kit holder with no name.
        if (sample != null)
        {
            // An unknown sample name leaves LastMe null.
            state.LastMe = sample switch
            {
                "founding" => JsonSerializer.Serialize(new { nickname = "Swiftpaw", finds = 312, rank = "tracker", founding = true, sent = 3, waiting = 14, place = 2 }),
                "trailblazer" => JsonSerializer.Serialize(new { nickname = "Swiftpaw", finds = 6120, rank = "trailblazer", founding = true, sent = 1, waiting = 96, place = 0 }),
                "kit" => JsonSerializer.Serialize(new { nickname = (string?)null, finds = 7, rank = "kit", founding = false, sent = 41, waiting = 2, place = 1 }),
                _ => null,
            };
        }
        using var form = new MainForm(state, false, true)
        {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, -4000), // off-screen: positioned before first paint (no flash), still real size and handle
            ShowInTaskbar = false,
        };
        form.Show(); // lays out the window
        // About 300 ms of message pumping lets pending layout and paint messages run before
        // capture.
        for (var i = 0; i < 10; i++)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(30); // let the window settle
        }

        using var bmp = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
        // Mono's DrawToBitmap paints only the control itself, so each visible child, and its
        // children, is drawn in at its place, counted from the window's client area.
        using (var g = Graphics.FromImage(bmp))
        {
            void DrawChildren(Control parent, Point at)
            {
                foreach (Control c in parent.Controls)
                {
                    // Hidden or zero-size controls are skipped; a zero-size Bitmap would throw.
                    if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
                    var place = new Point(at.X + c.Left, at.Y + c.Top);
                    using (var part = new Bitmap(c.Width, c.Height))
                    {
                        c.DrawToBitmap(part, new Rectangle(Point.Empty, c.Size));
                        g.DrawImage(part, place);
                    }
                    // Passing the child's position down offsets grandchildren correctly.
                    DrawChildren(c, place);
                }
            }
            // This is the offset from the window's outer corner to its client area, accounting for
            // the frame and title bar. For example, a client origin at (108,131) in a window at
            // (100,100) gives (8,31).
            var client = form.RectangleToScreen(form.ClientRectangle).Location;
            DrawChildren(form, new Point(client.X - form.Left, client.Y - form.Top));
        }
        bmp.Save(outFile, System.Drawing.Imaging.ImageFormat.Png);
        Console.WriteLine("wrote " + outFile);
        return 0;
    }
}
