using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace FoxTrotHelper;

/// <summary>
/// The membership badge card on the window: the badge picture, the rank's name, finds checked, leaderboard place, and the
/// honest note about batches waiting. Every pixel is drawn here; an unknown user sees the "no badge yet" type instead, which is
/// the normal state until a first find is checked.
/// </summary>
sealed class BadgeCard : Control
{
    /// <summary>Key and name, the site's own labels for each rank.</summary>
    private sealed record Look(string Key, string Name);

    private static readonly Dictionary<string, Look> Ranks = new()
    {
        ["founding"] = new Look("founding", "Founding Fox"),
        ["kit"] = new Look("kit", "Kit"),
        ["scout"] = new Look("scout", "Scout"),
        ["tracker"] = new Look("tracker", "Tracker"),
        ["pathfinder"] = new Look("pathfinder", "Pathfinder"),
        ["trailblazer"] = new Look("trailblazer", "Trailblazer"),
    };

    private readonly Image? _logo;   // the Helper's logo, for the muted placeholder; embedded, resolved once
    private MeInfo? _me;
    private static readonly Dictionary<string, Image?> Pictures = new();

    /// <summary>Each badge's own picture, embedded under its key and cached.</summary>
    private static Image? Picture(string key)
    {
        // Nulls are cached too, so a missing picture is looked up and logged only once per key.
        if (Pictures.TryGetValue(key, out var picture))
        {
            return picture;
        }

        try
        {
            // A missing or unreadable resource ends in the catch below, and the card falls back to
            // the placeholder.
            picture = Image.FromStream(typeof(BadgeCard).Assembly.GetManifestResourceStream("badge-" + key + ".png")!);
        }
        catch (Exception ex)
        {
            picture = null;
            Log.Write("badge: no picture for " + key + ": " + ex.Message);
        }

        return Pictures[key] = picture;
    }

    public BadgeCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = MainForm.Card;
        AccessibleRole = AccessibleRole.StaticText;
        try
        {
            // The logo is optional: without it the placeholder draws only the two circles.
            _logo = Image.FromStream(typeof(BadgeCard).Assembly.GetManifestResourceStream("logo.png")!);
        }
        catch
        {
        }
    }

    /// <summary>Current account: rank, finds, place; null shows the "no badge yet" face.</summary>
    public void SetMe(MeInfo? me)
    {
        _me = me;
        // The screen reader hears the heading and lines joined, e.g. "No badge yet. Your first
        // finds count…".
        AccessibleName = Lines().Heading + ". " + string.Join(". ", Lines().Lines);
        Invalidate();
    }

    private (string Heading, List<string> Lines, Look? Look) Lines()
    {
        var m = _me;
        // A known account with no rank and no founding flag still gets the "no badge yet" face.
        // Only the second line changes, once something has been sent.
        if (m == null || (m.Rank == null && !m.Founding))
        {
            var lines = new List<string> { "Your first finds count after the weekly check (every Monday)." };
            lines.Add(m != null && m.Sent > 0
                ? $"{m.Sent:N0} batch{(m.Sent == 1 ? "" : "es")} sent, {m.Waiting:N0} waiting for the check."
                : "Play with FoxTrot on and log out: the Helper sends your notes.");
            return ("No badge yet", lines, null);
        }

        // With no rank, or "kit" while founding, the card shows the Founding Fox look. Any higher
        // rank keeps its own look even when founding. A rank not among the Ranks keys shows under
        // its own word, with the placeholder for its missing picture.
        var look = Ranks.GetValueOrDefault(m.Rank == null || m.Rank == "kit" && m.Founding ? "founding" : m.Rank) ?? new Look(m.Rank!, m.Rank!);
        // A null place leaves out the leaderboard part, e.g. "312 checked finds  ·  2nd on the
        // leaderboard".
        var lines2 = new List<string> { $"{m.Finds:N0} checked find{(m.Finds == 1 ? "" : "s")}" + (m.Place is { } place ? "  ·  " + Ordinal(place) + " on the leaderboard" : "") };
        if (m.Founding)
        {
            lines2.Add("Founding Fox: one of the first hundred helpers, for good.");
        }

        lines2.Add($"{m.Sent:N0} batch{(m.Sent == 1 ? "" : "es")} sent" + (m.Waiting > 0 ? $", {m.Waiting:N0} waiting for Monday's check." : "."));
        return (look.Name, lines2, look);
    }

    private static string Ordinal(int n)
    {
        var s = n.ToString();
        // 11, 12 and 13 end in "th" whatever their last digit: 1st, 11th, 22nd, 112th.
        var suffix = (n % 100) is 11 or 12 or 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return s + suffix;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var (heading, lines, look) = Lines();

        // Fill the strip: the badge grows with the window, capped so the text never squeezes.
        var k = Math.Min(Height / 170f, Width / 592f);
        // k is 1 at 592×170. At 900×340, k = min(2, 1.52) = 1.52 and the badge is 228 px.
        var side = (int)(150f * k);
        // The badge sits 12k from the left edge, centred vertically.
        var badge = new Rectangle((int)(12f * k), (Height - side) / 2, side, side);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        if (look is { } badgeLook && Picture(badgeLook.Key) is { } picture)
        {
            g.DrawImage(picture, badge);
        }
        else
        {
            // No badge picture: a muted circle with the logo, faded when there is no badge yet.
            var ball = Rectangle.Inflate(badge, -(int)(10f * k), -(int)(10f * k));
            using (var glow = new LinearGradientBrush(ball, Color.FromArgb(0x5a, 0x6e, 0x6c), Color.FromArgb(0x33, 0x44, 0x43), 60f))
            {
                g.FillEllipse(glow, ball);
            }

            var ring = Rectangle.Inflate(ball, -(int)(9f * k), -(int)(9f * k));
            using (var center = new LinearGradientBrush(ring, MainForm.Deep, MainForm.Card, 90f))
            {
                g.FillEllipse(center, ring);
            }

            if (_logo is not null)
            {
                var medal = Rectangle.Inflate(ring, -(int)(3f * k), -(int)(3f * k));
                using var clip = new GraphicsPath();
                clip.AddEllipse(medal);
                g.SetClip(clip);
                using var fade = new ImageAttributes();
                // Matrix33 scales alpha. The logo is drawn at 35% only when there is no badge. A
                // known rank whose picture is missing shows it at full strength.
                fade.SetColorMatrix(new ColorMatrix { Matrix33 = look is null ? 0.35f : 1f });
                g.DrawImage(_logo, medal, 0, 0, _logo.Width, _logo.Height, GraphicsUnit.Pixel, fade);
                // Clearing the clip keeps the text below from being cut to the circle.
                g.ResetClip();
            }
        }

        // Text: the rank's name in Segoe UI Semibold, the lines below one step lighter, shrunk in steps until all fit.
        var x = badge.Right + (int)(22f * k);
        using var ink = new SolidBrush(MainForm.Cream);
        using var soft = new SolidBrush(MainForm.Muted);
        var width = Width - x - 12f * k;
        // Each pass shrinks the text by 0.06: 1, 0.94, 0.88 and so on. Once the scale is 0.6 or
        // less it draws anyway, so the last try is about 0.58 and may overflow. There are at most
        // eight passes.
        for (var scale = 1f; ; scale -= 0.06f)
        {
            using var headFont = new Font("Segoe UI Semibold", 22.5f * k * scale, GraphicsUnit.Pixel);
            using var bodyFont = new Font("Segoe UI", 14f * k * scale, GraphicsUnit.Pixel);
            var headHeight = g.MeasureString(heading, headFont, (int)width).Height;
            var lineHeights = lines.Select(l => g.MeasureString(l, bodyFont, (int)width).Height).ToList();
            // The total is the heading, a 6k gap, every line, and 4k between lines (none after the
            // last).
            var total = headHeight + 6f * k + lineHeights.Sum() + 4f * k * Math.Max(0, lineHeights.Count - 1);
            if (total > Height - 16f * k && scale > 0.6f)
            {
                continue; // too tall for the strip: try one step smaller
            }

            // The text block is centred, but never starts higher than 6k from the top.
            var y = Math.Max(6f * k, (Height - total) / 2f);
            g.DrawString(heading, headFont, ink, new RectangleF(x, y, width, headHeight));
            y += headHeight + 6f * k;
            for (var i = 0; i < lines.Count; i++)
            {
                // The first line, finds and place, uses the bright ink; the rest are muted.
                g.DrawString(lines[i], bodyFont, i == 0 ? ink : soft, new RectangleF(x, y, width, lineHeights[i]));
                y += lineHeights[i] + 4f * k;
            }

            return;
        }
    }
}
