/*
 * Runs one sync pass at a time: it finds the game folders, reads each account's notes file into a
 * note set, gives each set a status line, and uploads the sets whose id, batch and saved values
 * are not already in State.Sent. Progress and status go out through the Stage and Accounts events.
 * State.Sent is saved after each confirmed upload and written back as receipt files into the
 * add-on folders. Write times kept per file let Changed tell a caller whether another pass is
 * worth running. RunOnce is the entry point, and Pass does the work while holding the semaphore.
 */
using System.IO.Compression;
using System.Text.Json;

namespace FoxTrotHelper;

// Reads the notes and sends what's new.
sealed class Sync
{
    State State;

    /// <summary>
    /// Carries status text plus a progress fraction from 0 to 1, or null when no progress bar
    /// applies.
    /// </summary>
    public event Action<string, double?> Stage;
    public event Action<IReadOnlyList<AccountLine>> Accounts;

    public DateTime? LastSent { get; private set; }
    public bool NeedsRetry { get; private set; }
    public bool NothingNew { get; private set; }
    public int NotesSentLast { get; private set; }

    /// <summary>
    /// Write times of the notes files read without a problem on a pass, keyed by path and compared
    /// without regard to case.
    /// </summary>
    readonly Dictionary<string, DateTime> _stamps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single slot, so only one pass runs at any moment.
    /// </summary>
    readonly SemaphoreSlim _one = new(1, 1);

    public Sync(State state) => State = state;

    // One pass at a time, whoever asks. Returns how many batches it sent, 0
    // when there was nothing new or it had to stop.
    public async Task<int> RunOnce(CancellationToken stop)
    {
        // With a zero timeout, a call made while a pass is running gets 0 at once instead of
        // waiting its turn.
        if (!await _one.WaitAsync(0, stop).ConfigureAwait(false)) return 0;
        try { return await Pass(stop).ConfigureAwait(false); }
        catch (OperationCanceledException) { return 0; }
        catch (Exception error)
        {
            Log.Write("sync: unexpected problem: " + error);
            Stage?.Invoke("Something went wrong (" + error.Message + "). It will try again in a minute.", null);
            return 0;
        }
        finally { _one.Release(); }
    }

    async Task<int> Pass(CancellationToken stop)
    {
        // Reset first, so a pass that returns early reports neither "nothing new" nor the previous
        // pass's count.
        NothingNew = false; NotesSentLast = 0;
        // Off the UI thread.
        var folders = await Task.Run(() => Game.GameFolders(State.GameFolder), stop).ConfigureAwait(false);
        var files = Game.NotesFiles(folders);
        var addons = Game.AddonFolders(folders);
        if (folders.Count == 0)
        {
            Stage?.Invoke("Can't find World of Warcraft on this PC. Use \"Choose game " +
                "folder\" to show the Helper where it is.", null);
            Accounts?.Invoke(Array.Empty<AccountLine>());
            return 0;
        }
        if (files.Count == 0)
        {
            Stage?.Invoke("No FoxTrot notes yet. Play with FoxTrot 1.3.0 or " +
                "newer, then log out once: the game saves its notes when you " +
                "log out.", null);
            Accounts?.Invoke(Array.Empty<AccountLine>());
            // Still correct the receipt files, so a folder with none of its own
            // stops claiming it.
            Game.WriteReceipts(addons, State.Sent);
            return 0;
        }

        var lines = new List<AccountLine>();
        var todo = new List<NoteSet>();
        NeedsRetry = false;
        for (int i = 0; i < files.Count; i++)
        {
            string file = files[i];
            // Labels are unique because they come from the index, and the FindIndex lookup below
            // depends on that.
            string label = files.Count == 1 ? "Your notes" : $"Account {i + 1}";
            // The stamp is taken before the read. A write that lands during the read leaves a
            // newer time on disk, so Changed reports the file on the next check.
            var stamp = File.GetLastWriteTimeUtc(file);
            var set = await Task.Run(() => Game.Read(file, label), stop).ConfigureAwait(false);
            // Only clean reads are stamped, so a file that failed keeps looking changed and is
            // read again.
            if (set.Problem is null) _stamps[file] = stamp;
            if (set.Problem is not null)
            {
                NeedsRetry = true;
                lines.Add(new AccountLine(label, set.Problem, false));
            }
            else if (!set.On)
                lines.Add(new AccountLine(label, "Notes are switched off in the game (the " +
                    "FoxTrot window, or /ft notes on). Nothing is sent.", true));
            else if (set.Id is null || set.Batch < 1)
                lines.Add(new AccountLine(label, "These notes are missing their id; log in " +
                    "and out once to fix them.", false));
            else if (set.Saved == 0)
                lines.Add(new AccountLine(label, $"{set.Count:N0} notes, waiting for you to " +
                    "log out (the game saves them then).", true));
            else if (State.Sent.TryGetValue(set.Id, out var shipped) && shipped.Batch == set.Batch
                && shipped.Saved == set.Saved)
                lines.Add(new AccountLine(label, $"{set.Count:N0} notes, sent {Ago(shipped.At)}. " +
                    "FoxTrot clears them the next time you log in.", true));
            else if (set.Count == 0)
                lines.Add(new AccountLine(label, "Nothing new yet. Play a little with FoxTrot on.", true));
            else { lines.Add(new AccountLine(label, $"{set.Count:N0} notes, about to send.", true)); todo.Add(set); }
        }
        // Published before any upload, so every account's status shows while sending.
        Accounts?.Invoke(lines);

        int sentNow = 0, notesNow = 0;
        for (int i = 0; i < todo.Count; i++)
        {
            stop.ThrowIfCancellationRequested();
            var set = todo[i];
            string of = todo.Count > 1 ? $" ({i + 1} of {todo.Count})" : "";
            int idx = lines.FindIndex(l => l.Label == set.Label);
            Stage?.Invoke($"Packing {set.Count:N0} notes{of}…", 0);
            var gz = await Task.Run(() => Web.Gzip(Game.Payload(set)), stop).ConfigureAwait(false);
            // The limit is 4 × 1024 × 1024 = 4,194,304 packed bytes. A larger batch gets a failing
            // line but does not set NeedsRetry.
            if (gz.Length > 4 * 1024 * 1024)
            {
                Log.Write($"sync: batch {set.Batch} is {gz.Length} bytes packed, over the 4 MB limit");
                lines[idx] = new AccountLine(set.Label, "This batch is too big to send in one go. " +
                    "Please tell support@notes-site.example.", false);
                Accounts?.Invoke(lines);
                continue;
            }
            try
            {
                // The progress fraction is sent over total, so 512 KB of 2,048 KB gives 0.25. It
                // is null when the total is 0, which avoids dividing by zero.
                var done = await Web.Upload(gz, (s, t) => Stage?.Invoke(
                    $"Sending {set.Count:N0} notes{of}: {s / 1024.0:N0} of {t / 1024.0:N0} KB",
                    t > 0 ? (double)s / t : null), stop).ConfigureAwait(false);
                // The receipt must echo the id, batch and saved values exactly. A mismatch takes
                // the same WebFailure path, so nothing is recorded for that batch.
                if (done.Id != set.Id || done.Batch != set.Batch || done.Saved != set.Saved)
                    throw new WebFailure("the website's receipt did not match what was sent");
                State.Sent[set.Id] = new SentRecord
                {
                    Batch = done.Batch, Saved = done.Saved,
                    At = DateTime.UtcNow, Bytes = gz.Length
                };
                // Saved after each batch, so a later failure in the loop does not lose earlier
                // receipts.
                State.Save();
                sentNow++; notesNow += set.Count;
                LastSent = DateTime.Now;
                Log.Write($"sync: sent batch {done.Batch} ({set.Count} notes, {gz.Length} bytes packed)");
                lines[idx] = new AccountLine(set.Label, $"{set.Count:N0} notes, sent just now. " +
                    "FoxTrot clears them the next time you log in.", true);
            }
            catch (WebFailure error)
            {
                // Only WebFailure is handled per batch. Any other exception leaves the loop and
                // reaches RunOnce's catch, so later batches and the receipt write are skipped for
                // that pass.
                NeedsRetry = true;
                Log.Write($"sync: batch {set.Batch} not sent: {error.Message}");
                lines[idx] = new AccountLine(set.Label, $"{set.Count:N0} notes, not sent yet: " +
                    error.Message, false);
            }
            Accounts?.Invoke(lines);
        }

        // Receipts come from the whole of State.Sent, including records from earlier passes, not
        // just this pass's uploads.
        Game.WriteReceipts(addons, State.Sent);
        if (addons.Count == 0 && State.Sent.Count > 0)
            Log.Write("receipt: no FoxTrot add-on folder found to write Sent.lua into");

        var when = DateTime.Now.ToString("h:mm tt");
        NothingNew = todo.Count == 0;
        NotesSentLast = notesNow;
        // Progress is 1 when there was nothing to send or every batch went through, and null
        // otherwise. For example, 3 batches with 2 sent gives "some notes could not be sent yet"
        // and null.
        Stage?.Invoke(todo.Count == 0
            ? $"Checked at {when}: nothing new to send. The Helper checks again every minute."
            : sentNow == todo.Count
                ? $"Sent at {when}: {notesNow:N0} note{(notesNow == 1 ? "" : "s")}. The Helper checks again every minute."
                : $"Checked at {when}: some notes could not be sent yet. The Helper tries again every minute.",
            todo.Count == 0 || sentNow == todo.Count ? 1 : null);
        return sentNow;
    }

    // Did any notes file change since the last pass read it?
    public bool Changed()
    {
        try
        {
            // Only files present now are checked. A file with no stamp, whether new or last read
            // with a problem, counts as changed, and any exception also answers true.
            foreach (var file in Game.NotesFiles(Game.GameFolders(State.GameFolder)))
                if (!_stamps.TryGetValue(file, out var old) || File.GetLastWriteTimeUtc(file) != old)
                    return true;
        }
        catch { return true; }
        return false;
    }

    // "5 min ago"
    public static string Ago(DateTime utc)
    {
        // Minutes and hours are truncated: 90 minutes gives "1 h ago", and from 24 hours on it
        // shows the local month and day.
        var span = DateTime.UtcNow - utc;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        return utc.ToLocalTime().ToString("MMM d");
    }
}
