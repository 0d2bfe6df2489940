using System.Drawing;
using System.Text;

namespace FoxTrotHelper;

/// <summary>
/// Tests the parts that decide what gets read and what gets sent.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Counts of passed and failed checks, summed up at the end of Run.
    /// </summary>
    private static int _fail, _pass;

    private static void Check(string what, bool ok)
    {
        if (ok) _pass++; else _fail++;
        Console.WriteLine((ok ? "  ok    " : "  FAIL  ") + what);
    }

    public static int Run()
    {
        Log.Quiet = true;

        // A file as FoxTrot writes it. "walk" has number keys that do not
        // make a list, "sp" has string keys, "fly" is empty.
        const string file =
            "FoxTrotDB = {\r\n[\"reports\"] = {\r\n{\r\n[\"kind\"] = \"error\",\r\n[\"text\"] = \"Route.lua:12: \\\"oops\\\"\",\r\n[\"count\"] = 2,\r\n}, -- [1]\r\n},\r\n}\r\n"
            + "FoxTrotNotes = {\r\n[\"id\"] = \"y4cpkrj7wxh1jbr1\",\r\n[\"batch\"] = 3,\r\n[\"saved\"] = 1796664465,\r\n[\"on\"] = true,\r\n[\"npc\"] = {\r\n[6510] = {\r\n\"Bloodpetal Flayer\",\r\n51,\r\n51,\r\n0,\r\n4,\r\n},\r\n},\r\n"
            + "[\"item\"] = {\r\n[11018] = { \"Un'Goro Soil\", 1, },\r\n},\r\n[\"obj\"] = {\r\n[123] = \"Caf\\195\\169 Chest\",\r\n},\r\n[\"walk\"] = {\r\n[1449] = {\r\n[6315] = 1,\r\n[1] = 2,\r\n},\r\n},\r\n[\"fly\"] = {\r\n},\r\n[\"sp\"] = {\r\n[\"c:6510\"] = {\r\n[1449] = { 568, 154, },\r\n},\r\n},\r\n"
            + "[\"gold\"] = { [6510] = { [\"c\"] = 0, [\"n\"] = 1, [\"lo\"] = -1.5, }, },\r\n}";

        var tables = LuaSaved.Parse(file);
        Check("reads both saved tables", tables.ContainsKey("FoxTrotDB") && tables.ContainsKey("FoxTrotNotes"));

        // Now through the whole run: a file and what it turns into.
        var name = Path.Combine(Path.GetTempPath(), "foxtrot-helper-selftest-" + Guid.NewGuid().ToString("N") + ".lua");
        // Written without a byte order mark, so the file starts with the table name as the game
        // writes it.
        File.WriteAllText(name, file, new UTF8Encoding(false));
        NoteSet n;
        // The temporary file is deleted even when reading it throws.
        try { n = Game.Read(name, "Test"); } finally { File.Delete(name); }
        Check("reads id, batch and save time", n.Problem == null && n.Id == "y4cpkrj7wxh1jbr1" && n.Batch == 3 && n.Saved == 1796664465 && n.On);
        Check("counts notes (1 npc + 1 item + 1 obj + 1 spot + 1 gold + 2 cells = 7)", n.Count == 7);

        using var doc = System.Text.Json.JsonDocument.Parse(Game.Payload(n));
        var root = doc.RootElement.GetProperty("notes");

        Check("app version is sent", doc.RootElement.GetProperty("app").GetString() == AppInfo.Version);
        Check("an npc entry becomes a list", root.GetProperty("npc").GetProperty("6510") is { ValueKind: System.Text.Json.JsonValueKind.Array } npc && npc[0].GetString() == "Bloodpetal Flayer" && npc[1].GetInt32() == 51);
        // The npc table's only key is 6510, not 1, so it cannot be a list and must go out as an
        // object.
        Check("sparse number keys stay an object", root.GetProperty("npc").ValueKind == System.Text.Json.JsonValueKind.Object);
        // Key 1 is present but 2 is not, so this table stays an object and both keys survive.
        Check("walk cells keep their keys (one is 1, one is 6315)", root.GetProperty("walk").GetProperty("1449") is { ValueKind: System.Text.Json.JsonValueKind.Object } walk && walk.GetProperty("6315").GetInt32() == 1);
        Check("an empty table is sent as {}", root.GetProperty("fly").ValueKind == System.Text.Json.JsonValueKind.Object);
        Check("\\ddd escapes are read as UTF-8", root.GetProperty("obj").GetProperty("123").GetString() == "Café Chest");
        Check("apostrophes survive", root.GetProperty("item").GetProperty("11018")[0].GetString() == "Un'Goro Soil");
        // Lua numbers come in as doubles; 1796664465 must still go out as a whole number, not
        // 1796664465.0.
        Check("whole numbers are sent without a decimal point", root.GetProperty("saved").GetRawText() == "1796664465");
        Check("fractions stay fractions", root.GetProperty("gold").GetProperty("6510").GetProperty("lo").GetDouble() == -1.5);
        Check("spots are a list of numbers", root.GetProperty("sp").GetProperty("c:6510").GetProperty("1449").GetArrayLength() == 2);

        var reports = doc.RootElement.GetProperty("reports");
        Check("reports are a list, quotes kept", reports.ValueKind == System.Text.Json.JsonValueKind.Array && reports[0].GetProperty("text").GetString() == "Route.lua:12: \"oops\"");

        // These count only when the parser refuses the input with InvalidDataException; any other
        // exception fails the check.
        Check("a file cut off halfway is refused", Throws(() => LuaSaved.Parse("FoxTrotNotes = {\n[\"id\"] = \"abc")));
        Check("code is refused, never run", Throws(() => LuaSaved.Parse("FoxTrotNotes = os.execute(\"calc\")")));
        Check("deep nesting is refused", Throws(() => LuaSaved.Parse("X = " + new string('{', 40) + new string('}', 40))));

        // Sent.lua: Lua that reads back, with only plain ids in it.
        var recs = new Dictionary<string, SentRecord>
        {
            ["y4cpkrj7wxh1jbr1"] = new() { Batch = 3, Saved = 1796664465, At = DateTime.UtcNow },
            ["bad\"] = os.exit() --"] = new() { Batch = 1, Saved = 1, At = DateTime.UtcNow },
        };
        // The second argument is the helper's own time, written back as FoxTrotHelperAt.
        var lua = Game.SentLua(recs, 1796665000);
        var back = LuaSaved.Parse(lua);
        var sent = back["FoxTrotSent"] as Dictionary<object, object>;
        Check("receipt reads back as Lua", back["FoxTrotHelperAt"] is double at && at == 1796665000 && sent != null);
        Check("receipt carries batch and save time", sent!["y4cpkrj7wxh1jbr1"] is Dictionary<object, object> t && (double)t["batch"] == 3 && (double)t["saved"] == 1796664465);
        // Only the plain id is written; the one carrying quotes and code is dropped, so one entry
        // comes back.
        Check("an id that is not a plain id is left out", sent!.Count == 1 && !lua.Contains("os.exit"));

        // The file itself: written when missing or stale, left alone when
        // already right.
        var folder = Path.Combine(Path.GetTempPath(), "foxtrot-helper-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var good = new Dictionary<string, SentRecord> { ["y4cpkrj7wxh1jbr1"] = recs["y4cpkrj7wxh1jbr1"] };
            // The count returned is the number of files written: 1 when written, 0 when left
            // alone.
            Check("writes Sent.lua the first time", Game.WriteReceipts([folder], good) == 1);
            Check("leaves an up-to-date Sent.lua alone", Game.WriteReceipts([folder], good) == 0);
            // Replaces the file with the empty one the add-on ships, as an add-on update would.
            File.WriteAllText(Path.Combine(folder, "Sent.lua"), "-- Written by the FoxTrot Helper. Ships empty.\n");
            Check("writes it again after a FoxTrot update empties it", Game.WriteReceipts([folder], good) == 1);
            good["y4cpkrj7wxh1jbr1"] = new SentRecord { Batch = 4, Saved = 1796670000, At = DateTime.UtcNow };
            Check("writes it again when a new batch is sent", Game.WriteReceipts([folder], good) == 1);
        }
        finally { try { Directory.Delete(folder, true); } catch { } }

        // Keys look the same as the website's.
        var demo = "ftk1_" + HelperKey.Base64Url(new byte[32]);
        // 32 bytes make 44 Base64 characters with one '='; without the padding that leaves the 43
        // the shape asks for.
        Check("a Helper key has the shape the website expects", HelperKey.Shape.IsMatch(demo));

        // Whether a table is a list, so Lua can rebuild it.
        Check("1..n keys make a list", Game.IsList(new Dictionary<object, object> { [1d] = "a", [2d] = "b" }));
        Check("a gap makes an object", !Game.IsList(new Dictionary<object, object> { [1d] = "a", [3d] = "b" }));
        Check("names make an object", !Game.IsList(new Dictionary<object, object> { ["n"] = 1d }));

        // ---------- the Helper reads FoxTrot's strip off the screen ----------

        // A marker and a strip of names, as FoxTrot keeps them.
        var rec = new List<byte> { 0x1E };
        rec.AddRange(Encoding.UTF8.GetBytes("v=1\nz=Un'Goro Crater\nnpc|6510|Bloodpetal Flayer|51\nroute|Marshal's Refuge>Gadgetzan|Marshal's Refuge to Gadgetzan\nitem|11018|Un'Goro Soil\n"));

        // The box must be found at both square sizes.
        foreach (int sq in new[] { 2, 3 })
        {
            var (px, w, h) = Screen(700, 400, 431, 233, sq, rec.ToArray(), 17, fennecToo: true);
            var hit = LiveReader.Find(px, w, h);
            // Fennec's box is also drawn, at 20,20.
            Check($"finds FoxTrot's box by its marks ({sq} px squares), not Fennec's", hit is { } found && found.at == new Point(431, 233) && found.sq == sq);
            var got = hit is not { } box ? null : LiveReader.ReadStrip(px, w, h, box.sq, box.at.X, box.at.Y);
            Check($"reads the strip back byte for byte ({sq} px squares)", got is { } read && read.seq == 17 && read.data.SequenceEqual(rec));
            if (got is not null)
            {
                var finds = LiveReader.Parse(got.Value.data);
                Check("three finds, with their zone", finds.Count == 3 && finds.All(f => f.Zone == "Un'Goro Crater"));
                Check("a creature keeps its level", finds[0] is { Kind: "npc", Key: "6510", Name: "Bloodpetal Flayer", Value: 51 });
                Check("a flight route keeps both names", finds[1].Key == "Marshal's Refuge>Gadgetzan" && finds[1].Value is null);
            }
        }

        // One square with the wrong colour, so that the check sum no longer
        // matches what is read back.
        var bad = Screen(700, 400, 100, 100, 2, rec.ToArray(), seq: 5, fennecToo: false, spoil: true);
        // Cells 0 to 13 hold the fixed cells, sequence, length and sum, so the spoiled cell 40 is
        // a data cell.
        var badBox = LiveReader.Find(bad.px, bad.w, bad.h);
        var frame = badBox is not { } place ? null : LiveReader.ReadStrip(bad.px, bad.w, bad.h, place.sq, place.at.X, place.at.Y);
        Check("a strip with one wrong square is refused (check sum)", frame is null);

        // Fennec alone, marks included: it must not be mistaken for FoxTrot.
        var only = FennecOnly();
        Check("only Fennec's box on screen: nothing found", LiveReader.Find(only, 700, 400) is null);

        // A checkpoint with no notes: named, never read as a find.
        var bare = LiveReader.Parse(Encoding.UTF8.GetBytes("\x1Ev=1\nz=Orgrimmar\nhi|hello\n"));
        // "hi|hello" names no find, so nothing is counted.
        Check("FoxTrot's hello after login is read but never sent as a find", bare.Count == 0);

        Console.WriteLine($"\n{_pass} passed, {_fail} failed");
        // The exit code is 0 only when every check passed.
        return _fail == 0 ? 0 : 1;
    }

    // A screen of noise with FoxTrot's box on it: three marks at the left
    // and three at the right of row ten, then the cells of the strip, 64 to
    // a row: eight fixed ones, the sequence number, the length and the check
    // sum, then the data, four cells to three bytes. Fennec's squares are
    // drawn too when asked for. spoil changes one square after the check sum
    // is made, so that it no longer matches.
    private static (int[] px, int w, int h) Screen(int w, int h, int bx, int by, int sq, byte[] rec, int seq, bool fennecToo, bool spoil = false)
    {
        // A fixed seed keeps the noise the same on every run.
        var rnd = new Random(7);
        var px = new int[w * h];
        // Noise channels stay within 30 to 139, so a noise pixel can never be one of the pure
        // 0/255 mark colours.
        for (var i = 0; i < px.Length; i++) px[i] = 255 << 24 | rnd.Next(30, 140) << 16 | rnd.Next(30, 140) << 8 | rnd.Next(30, 140);

        if (fennecToo) Fennec(px, w, 20, 20);

        // The marks: green, red and blue, at both ends of row ten.
        var marks = new[] { (0, 255, 0), (255, 0, 0), (0, 0, 255) };
        for (var i = 0; i < 3; i++)
        {
            // Marks sit in columns 0 to 2 and 61 to 63 of grid row ten, so both ends fall inside
            // the 64-cell width.
            Cell(bx + i * sq, by + 10 * sq, marks[i].Item1, marks[i].Item2, marks[i].Item3, px, w, sq);
            Cell(bx + (61 + i) * sq, by + 10 * sq, marks[i].Item1, marks[i].Item2, marks[i].Item3, px, w, sq);
        }

        // Eight fixed cells first, as FoxTrot draws them.
        var cells = new List<(int, int, int)>();
        foreach (var cell in new[] { (3, 1, 0), (0, 1, 3), (0, 0, 0), (3, 3, 3), (1, 1, 1), (2, 2, 2), (3, 1, 0), (0, 1, 3) })
            cells.Add(cell);
        int sum1 = 0, sum2 = 0;
        // Two running sums, each kept modulo 255, in the manner of Fletcher's checksum.
        void take(int x) { sum1 = (sum1 + x) % 255; sum2 = (sum2 + sum1) % 255; }
        // The check sum runs over the sequence number, the length and the data.
        take(seq); take(rec.Length >> 8); take(rec.Length & 0xFF);
        foreach (var x in rec) take(x);
        // At most 254 * 256 + 254 = 65278, so the sum fits in 16 bits.
        var sum = sum2 * 256 + sum1;
        // Each cell carries 6 bits as three 2-bit levels: 27 gives (1, 2, 3).
        void put(int v) => cells.Add((v / 16 % 4, v / 4 % 4, v % 4));
        put(seq);
        // Two 6-bit cells hold the length, so only lengths below 4096 survive; longer ones wrap.
        put(rec.Length / 64 % 64);
        put(rec.Length % 64);
        // Three 6-bit cells, 18 bits, hold the 16-bit sum.
        put(sum / 4096 % 64);
        put(sum / 64 % 64);
        put(sum % 64);
        // Three bytes make 24 bits, split into four 6-bit cells; a short last group is padded with
        // zero bytes.
        for (var i = 0; i < rec.Length; i += 3)
        {
            var v = rec[i] * 65536 + (i + 1 < rec.Length ? rec[i + 1] : 0) * 256 + (i + 2 < rec.Length ? rec[i + 2] : 0);
            put(v / 262144 % 64);
            put(v / 4096 % 64);
            put(v / 64 % 64);
            put(v % 64);
        }
        // Changed after the sum is made, so the sum no longer matches what is read.
        if (spoil) cells[40] = ((cells[40].Item1 + 1) % 4, cells[40].Item2, cells[40].Item3);

        for (var i = 0; i < cells.Count; i++)
        {
            // 64 cells to a row, left to right, then down.
            var x = bx + i % 64 * sq;
            var y = by + i / 64 * sq;
            // Levels 0 to 3 become 0, 85, 170 and 255.
            Cell(x, y, cells[i].Item1 * 85, cells[i].Item2 * 85, cells[i].Item3 * 85, px, w, sq);
        }

        return (px, w, h);
    }

    private static void Fennec(int[] px, int w, int fx, int fy)
    {
        // Fennec's marks follow the same layout of three squares at each end of a row, but in
        // other colours and always 2 px.
        var c = new[] { (255, 0, 255), (0, 255, 255), (255, 255, 0) };
        foreach (var top in new[] { 0, 133 })
            for (var i = 0; i < 3; i++)
                for (var dy = 0; dy < 2; dy++)
                    for (var dx = 0; dx < 2; dx++)
                        px[(fy + 20 + dy) * w + fx + (top + i) * 2 + dx] = 255 << 24 | c[i].Item1 << 16 | c[i].Item2 << 8 | c[i].Item3;
    }

    // A dark screen with only Fennec's squares on it.
    private static int[] FennecOnly()
    {
        var px = new int[700 * 400];
        for (var i = 0; i < px.Length; i++) px[i] = 255 << 24 | 32 << 16 | 32 << 8 | 32;
        Fennec(px, 700, 30, 40);
        return px;
    }

    // True only when the input is refused as bad data.
    private static bool Throws(Action a)
    {
        // Any exception other than InvalidDataException counts as a failure, so a crash is not
        // taken for a refusal.
        try { a(); return false; }
        catch (InvalidDataException) { return true; }
        catch { return false; }
    }

    private static void Cell(int x, int y, int r, int g, int b, int[] px, int w, int sq)
    {
        for (var dy = 0; dy < sq; dy++)
            for (var dx = 0; dx < sq; dx++)
                px[(y + dy) * w + x + dx] = 255 << 24 | r << 16 | g << 8 | b;
    }
}
