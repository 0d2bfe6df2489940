/*
 * Paints a filled circle in the colour held by On, with a faint dark outline, on a transparent
 * background so it blends with whatever is behind it.
 */
namespace FoxTrotHelper;

/// <summary>A round status light in the colour set by On.</summary>
sealed class Light : Control
{
    private Color _on = Color.Gray;

    public Color On
    {
        get => _on;
        set
        {
            // Setting the same colour again does not repaint, so callers can set the status
            // repeatedly at no cost.
            if (_on != value)
            {
                _on = value;
                Invalidate();
            }
        }
    }

    public Light()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.Indicator;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The smaller side less 2 leaves room for the 1-pixel inset and the outline. For example,
        // 14×12 gives a 10-pixel circle at (1,1).
        var d = Math.Min(Width, Height) - 2;
        using var brush = new SolidBrush(_on);
        g.FillEllipse(brush, 1, 1, d, d);
        using var pen = new Pen(Color.FromArgb(90, 0, 0, 0), 1f);
        g.DrawEllipse(pen, 1, 1, d, d);
    }
}
