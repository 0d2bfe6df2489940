/*
 * Draws a progress bar from the fraction held in Value. Null clears the fill and hides the
 * percentage text. Any other value is clamped to 0..1, then drawn as a teal fill across that share
 * of the width, with the percentage centred on top.
 */
namespace FoxTrotHelper;

/// <summary>The sending progress bar: teal over the panel, with the percentage across it so the use is never colour alone. Double-buffered.</summary>
sealed class Bar : Control
{
    private double? _value;
    public double? Value
    {
        get => _value;
        // Clamping keeps the fill inside the control: 1.3 becomes 1 and reads "100 %", and -0.2
        // becomes 0. A null value interpolates to an empty description.
        set { _value = value is { } v ? Math.Clamp(v, 0, 1) : null; AccessibleDescription = $"{_value:P0}"; Invalidate(); }
    }

    public Bar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "Sending progress";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(MainForm.Deep);
        if (_value is { } v && v > 0)
        {
            using var fill = new SolidBrush(MainForm.Fox);
            g.FillRectangle(fill, 0, 0, (float)(Width * v), Height);
        }

        using var pen = new Pen(Color.FromArgb(70, MainForm.Cream));
        g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

        if (_value is { } f)
        {
            using var font = new Font("Segoe UI Semibold", 10);
            // The centred label sits over the fill once more than half is filled, so the text
            // switches to dark ink there to stay readable.
            TextRenderer.DrawText(g, $"{f:P0}", font, ClientRectangle, f > 0.5 ? MainForm.Ink : MainForm.Cream,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
