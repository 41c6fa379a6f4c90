/*
 * Mouse-driven owner-drawn controls built on Flat. Flat tracks hover and pressed flags from mouse
 * events, invalidates on each change, and gives subclasses Begin to clear and switch on
 * antialiasing before they paint. FlatBtn, Toggle, Segmented and PowerBtn read those flags in
 * OnPaint to pick colors from Ui.T. Toggle and Segmented keep their own value, raise their change
 * event only when that value changes, and offer SetSilent to update it without raising the event.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>
/// Flat is neither selectable nor a tab stop, so these controls don't take focus from clicks or
/// tabbing. Hover and press state come from mouse events.
/// </summary>
class Flat : Control {
    protected bool hover, down;
    public Flat() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true;  Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so a press dragged off the control doesn't stay drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true;  Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e)   { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e)    { Invalidate(); base.OnTextChanged(e); }
    protected void Begin(Graphics g) {
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    }
}

class FlatBtn : Flat {
    /// <summary>
    /// Any Kind other than 0 or 1 paints in the ghost style: no box, only colored text with an
    /// underline on hover.
    /// </summary>
    public int Kind = 1;      // 0 primary · 1 outline · 2 ghost
    public float Pt = 9.0f;
    public int Pad = 28;
    public string GlyphKind;
    public FlatBtn() { Cursor = Cursors.Hand; }
    public int PreferredW {
        // Ghost buttons get only a small pad because they draw no box. A glyph adds room for the
        // icon and its gap.
        get { return Ui.Measure(Text, Ui.F(Pt, true)).Width + Ui.D(Kind == 2 ? 4 : Pad) + (GlyphKind != null ? Ui.D(22) : 0); }
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Begin(g);
        var t = Ui.T;
        Rectangle rc = new Rectangle(0, 0, Width, Height);
        Color fg;
        if (Kind == 0) {
            var fill = !Enabled ? Ui.Mix(t.Accent, t.Card, .5f)
                     : hover ? t.AccentHover : t.Accent;
            Ui.Box(g, rc, Ui.D(8), fill, Color.Empty);
            fg = Color.White;
        } else if (Kind == 1) {
            Ui.Box(g, rc, Ui.D(8), hover && Enabled ? t.Hover : BackColor, down ? t.Muted : t.Line);
            fg = Enabled ? t.Text : t.Muted;
        } else {
            fg = !Enabled ? t.Muted : hover ? t.AccentHover : t.Accent;
        }
        Font f = Ui.F(Pt, true);
        Size sz = Ui.Measure(Text, f);
        int gw = GlyphKind != null ? Ui.D(22) : 0;
        // Ghost content is left-aligned at x 0. Other kinds center the glyph and text together.
        // For example, width 120, text 60 and glyph space 22 give x0 = (120-60-22)/2 = 19.
        int x0 = Kind == 2 ? 0 : (Width - sz.Width - gw) / 2;
        if (GlyphKind != null)
            Ui.Glyph(g, GlyphKind, new RectangleF(x0, (Height - Ui.D(14)) / 2f, Ui.D(14), Ui.D(14)), fg, Math.Max(1.4f, Ui.K * 1.5f));
        Ui.Txt(g, Text, f, new Rectangle(x0 + gw, (Height - sz.Height) / 2, sz.Width + 2, sz.Height), fg,
               TextFormatFlags.Default);
        // The hover underline runs along the bottom edge of the vertically centered text, from the
        // text's start to its measured width.
        if (Kind == 2 && hover && Enabled) {
            using (var pen = new Pen(fg))
                g.DrawLine(pen, x0 + gw, (Height + sz.Height) / 2 + 0, x0 + gw + sz.Width, (Height + sz.Height) / 2);
        }
    }
}

class Toggle : Flat {
    bool on;
    public event EventHandler CheckedChanged;
    public Toggle() { Cursor = Cursors.Hand; Size = new Size(Ui.D(42), Ui.D(24)); }
    /// <summary>
    /// Setting the same value does nothing and raises nothing. A real change repaints and then
    /// fires CheckedChanged, so handlers read the new value.
    /// </summary>
    public bool Checked {
        get { return on; }
        set {
            if (on == value) return;
            on = value; Invalidate();
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Syncs the state from code without triggering CheckedChanged handlers.
    /// </summary>
    public void SetSilent(bool v) { on = v; Invalidate(); }
    protected override void OnClick(EventArgs e) {
        if (Enabled) Checked = !Checked;
        base.OnClick(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Begin(g);
        var t = Ui.T;
        Rectangle rc = new Rectangle(0, 0, Width, Height);
        Color track = on
            ? (hover ? t.AccentHover : t.Accent)
            : (hover ? Ui.Mix(t.Sub, t.Text, .08f) : t.Sub);
        Ui.Box(g, rc, Height / 2, track, on
               ? Color.Empty
               : Ui.Mix(t.Line, t.Muted, t.Dark ? .25f : .35f));
        int knob = Height - Ui.D(6);
        // The knob is the track height minus the insets. It rests against the right end when on
        // and the left end when off.
        int kx = on ? Width - knob - Ui.D(3) : Ui.D(3);
        using (var br = new SolidBrush(on ? Color.White : (t.Dark ? t.Muted : Color.White)))
            g.FillEllipse(br, kx, Ui.D(3), knob, knob);
        if (!on && !t.Dark) {
            // Off Light: a thin rim so the knob doesn't disappear on the track.
            using (var pen = new Pen(Ui.Mix(t.Line, t.Muted, .3f)))
                g.DrawEllipse(pen, kx, Ui.D(3), knob, knob);
        }
    }
}

class Segmented : Flat {
    public string[] Items = new string[0];
    int sel = -1, hot = -1;
    public event EventHandler SelectedIndexChanged;
    public Segmented() { Cursor = Cursors.Hand; }
    public int SelectedIndex {
        get { return sel; }
        set {
            if (sel == value) return;
            sel = value; Invalidate();
            if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
        }
    }
    public void SetSilent(int v) { sel = v; Invalidate(); }
    /// <summary>
    /// Maps x to a segment by proportion, x*n/Width, clamped to 0..n-1. For example, width 300 with
    /// 3 items at x 250 gives 750/300 = 2. An empty list gives -1, and Max(1, Width) avoids
    /// dividing by zero.
    /// </summary>
    int At(int x) { return Items.Length == 0 ? -1 : Math.Min(Items.Length - 1, Math.Max(0, x * Items.Length / Math.Max(1, Width))); }
    protected override void OnMouseMove(MouseEventArgs e) {
        int i = At(e.X);
        if (i != hot) { hot = i; Invalidate(); }
        base.OnMouseMove(e);
    }
    /// <summary>
    /// Flat's OnMouseLeave invalidates, so clearing hot here gets repainted without a separate
    /// Invalidate.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hot = -1; base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
        // Clicking the already selected segment goes through the SelectedIndex setter, so it
        // changes nothing and raises no event.
        if (Enabled && e.Button == MouseButtons.Left) SelectedIndex = At(e.X);
        base.OnMouseClick(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Begin(g);
        var t = Ui.T;
        Ui.Box(g, new Rectangle(0, 0, Width, Height), Ui.D(9), t.Sub, Color.Empty);
        int n = Items.Length;
        if (n == 0) return;
        // Segments share the width left after the inset. Their positions are truncated, so
        // neighboring segments can differ by a pixel.
        float w = (float)(Width - Ui.D(6)) / n;
        for (int i = 0; i < n; i++) {
            Rectangle cell = new Rectangle(Ui.D(3) + (int)(i * w), Ui.D(3), (int)w, Height - Ui.D(6));
            // The selected style takes priority over the hover shading.
            if (i == sel) Ui.Box(g, cell, Ui.D(7), t.Card,
                                 t.Dark ? Ui.Mix(t.Line, t.Muted, .2f) : t.Line);
            else if (i == hot) Ui.Box(g, cell, Ui.D(7), Ui.Mix(t.Sub, t.Card, .5f), Color.Empty);
            Ui.Txt(g, Items[i], Ui.F(9, i == sel), cell, i == sel ? t.Text : t.Muted,
                   TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}

class PowerBtn : Flat {
    public bool On = true;
    public PowerBtn() { Cursor = Cursors.Hand; }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Begin(g);
        var t = Ui.T;
        // The circle is shrunk from the smaller side so the hover glow, which extends past it on
        // all sides, still fits inside the control.
        int d = Math.Min(Width, Height) - Ui.D(8);
        RectangleF rc = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
        if (hover && Enabled) {
            using (var glow = new SolidBrush(Ui.Mix(BackColor, On ? t.Accent : t.Muted, .18f)))
                g.FillEllipse(glow, rc.X - Ui.D(4), rc.Y - Ui.D(4), rc.Width + Ui.D(8), rc.Height + Ui.D(8));
        }
        // A disabled or off button gets the flat Sub fill and a rim. When on, the fill darkens to
        // AccentHover while pressed.
        Color fill = !Enabled ? t.Sub
                   : On ? (down ? t.AccentHover : t.Accent)
                   : t.Sub;
        using (var br = new SolidBrush(fill)) g.FillEllipse(br, rc);
        if (!On || !Enabled) {
            using (var pen = new Pen(Ui.Mix(t.Line, t.Muted, .3f)))
                g.DrawEllipse(pen, rc);
        }
        // The glyph is 42% of the circle and nudged down by 2% of it. Its stroke scales with the
        // diameter but is never thinner than 2.
        float gs = d * 0.42f;
        Ui.Glyph(g, "power", new RectangleF(rc.X + (d - gs) / 2f, rc.Y + (d - gs) / 2f + d * 0.02f, gs, gs),
                 On && Enabled ? Color.White : t.Muted, Math.Max(2f, d / 16f));
    }
}
