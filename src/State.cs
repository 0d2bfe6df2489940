using System.Text.Json;

namespace FoxTrotHelper;

/// <summary>What was sent, and the small settings the helper keeps.</summary>
internal sealed class SentRecord
{
    public int Batch { get; set; }
    /// <summary>
    /// The game's save time for the batch, matched against the notes' Saved value.
    /// </summary>
    public long Saved { get; set; }
    public DateTime At { get; set; }
    public long Bytes { get; set; }
}

internal sealed class State
{
    public string? GameFolder { get; set; }
    public bool StartupChosen { get; set; }
    public string? LastMe { get; set; }
    public Dictionary<string, SentRecord> Sent { get; set; } = new();
    public bool Paused { get; set; }
    public bool StartHidden { get; set; }

    // Counts of live finds, kept between runs.
    public string? LiveDay { get; set; }
    public int LiveToday { get; set; }
    public long LiveTotal { get; set; }

    // One save at a time.
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static State Load()
    {
        try
        {
            if (!File.Exists(Paths.State)) return new State();
            // A state.json this size is not one of ours; refusing is better
            // than reading hundreds of megabytes into memory.
            var info = new FileInfo(Paths.State);
            // Throwing here lands in the catch below, so the oversized file is moved aside too.
            if (info.Length > 2 * 1024 * 1024) throw new InvalidDataException($"state.json is {info.Length} bytes, far too big");
            var s = JsonSerializer.Deserialize<State>(File.ReadAllText(Paths.State), Opts) ?? new State();
            // A file with "Sent": null would otherwise leave the list null.
            s.Sent ??= new();
            return s;
        }
        catch (Exception e)
        {
            // Keep the unreadable file so that the receipts in it are not lost.
            Log.Write("state: could not read state.json, starting fresh: " + e.Message);
            try { File.Move(Paths.State, Paths.State + $".bad-{DateTime.Now:yyyyMMddHHmmss}", true); } catch { }
            return new State();
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            // Only the 50 most recent receipts by At are kept, and Sent itself is replaced with
            // them.
            if (Sent.Count > 50)
                Sent = Sent.OrderByDescending(kv => kv.Value.At).Take(50).ToDictionary(kv => kv.Key, kv => kv.Value);
            // A failed save is only logged; what is in memory stays as it was.
            try { Paths.WriteAtomic(Paths.State, JsonSerializer.SerializeToUtf8Bytes(this, Opts)); }
            catch (Exception e) { Log.Write("state: could not save: " + e.Message); }
        }
    }
}
