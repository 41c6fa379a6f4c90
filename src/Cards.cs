/*
 * Owner-drawn panels that repaint entirely in OnPaint from the colors in Ui.T, with double
 * buffering and no cached drawing. Card, Hero and Tile draw rounded boxes with text, dividers or
 * an accent bar. NoticeBox picks its fill, border, heading color and side stripe from its tone
 * flags. InputFrame frames a borderless TextBox. Hero hosts a PowerBtn whose position sets where
 * the text column starts, and NeedH computes the panel height the Detail text needs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

class Card : Panel {
    public string Title, GlyphKind;
    /// <summary>
    /// Y positions in client pixels of horizontal divider lines, drawn across the card between
    /// equal side margins.
    /// </summary>
    public List<int> Lines = new List<int>();
    /// <summary>
    /// HiTop and HiH mark a vertical band filled with HiFill; an HiH of zero or less turns the band
    /// off.
    /// </summary>
    public int HiTop, HiH;
    public Color HiFill;
    public Color Fill = Color.Empty;  // empty = t.Card, otherwise a faint tint
    public Card() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    /// <summary>
    /// Layers paint in this order: background, highlight band, dividers, then title badge, so each
    /// later layer sits on top of the earlier ones.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        var t = Ui.T;
        // Clearing to the parent's color first lets the rounded corners blend into whatever the
        // card sits on.
        g.Clear(Parent != null ? Parent.BackColor : t.Bg);
        Ui.Box(g, new Rectangle(0, 0, Width, Height), Ui.D(12), Fill == Color.Empty ? t.Card : Fill,
               t.Line);
        if (HiH > 0) Ui.Box(g, new Rectangle(Ui.D(6), HiTop + Ui.D(1), Width - Ui.D(12), HiH - Ui.D(1)), Ui.D(6), HiFill, Color.Empty);
        using (var pen = new Pen(t.Line))
            foreach (int yy in Lines)
                g.DrawLine(pen, Ui.D(16), yy, Width - Ui.D(16), yy);
        // The badge and glyph are drawn only when Title is set, so a GlyphKind without a Title
        // shows nothing.
        if (Title != null) {
            Rectangle badge = new Rectangle(Ui.D(16), Ui.D(14), Ui.D(28), Ui.D(28));
            Ui.Box(g, badge, Ui.D(8), t.Soft, Color.Empty);
            if (GlyphKind != null)
                Ui.Glyph(g, GlyphKind, new RectangleF(badge.X + Ui.D(7), badge.Y + Ui.D(7), Ui.D(14), Ui.D(14)),
                         t.Accent, Math.Max(1.5f, Ui.K * 1.6f));
            Ui.Txt(g, Title, Ui.F(11, true), new Rectangle(Ui.D(54), Ui.D(14), Width - Ui.D(70), Ui.D(28)), t.Text, TextFormatFlags.VerticalCenter);
        }
    }
}

/// <summary>
/// The tone flags resolve by priority: Ok beats Warn, which beats Bad, so setting several at once
/// still gives one fill, border and heading color.
/// </summary>
class NoticeBox : Panel {
    public bool Bad, Warn, Ok, Stripe;
    public NoticeBox() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    public Color FillColor { get { return FillOf(Ui.T, Ok, Warn, Bad); } }

    public static Color FillOf(Theme t, bool ok, bool warn, bool bad) {
        return !ok ? (!warn ? (!bad ? t.Soft : t.BadSoft) : t.WarnSoft) : t.OkSoft;
    }

    public static Color BorderOf(Theme t, bool ok, bool warn, bool bad) {
        // The border is the fill blended toward the tone color (Accent when no flag is set). Ok
        // and warn blend more strongly (.45 light, .5 dark) than bad or neutral (.25 light, .35
        // dark).
        return Ui.Mix(FillOf(t, ok, warn, bad),
                      ok ? t.Good : (warn ? t.Warn : (bad ? t.Bad : t.Accent)),
                      (ok || warn) ? (t.Dark ? .5f : .45f) : (t.Dark ? .35f : .25f));
    }

    public static bool StripeOn(bool stripe, bool ok, bool warn, bool bad) { return stripe && !ok && (warn || bad); }

    public static Color HeadOf(Theme t, bool ok, bool warn, bool bad) {
        // Only a notice that is Bad and neither Ok nor Warn gets a colored heading. Warn and
        // neutral headings use the plain text color.
        return !ok ? (!bad || warn ? t.Text : t.Bad) : t.Good;
    }

    /// <summary>
    /// Any other string clears all three flags and gives the neutral look. Stripe is then true, but
    /// StripeOn still rejects it because neither Warn nor Bad is set.
    /// </summary>
    public void SetTone(string tone) {
        Ok   = tone == "ok";
        Bad  = tone == "bad";
        Warn = tone == "warn";
        Stripe = !Ok;
    }

    public Color HeadColor { get { return HeadOf(Ui.T, Ok, Warn, Bad); } }

    protected override void OnPaint(PaintEventArgs e) {
        var t = Ui.T;
        e.Graphics.Clear(t.Bg);
        Ui.Box(e.Graphics, new Rectangle(0, 0, Width, Height), Ui.D(10), FillColor, BorderOf(t, Ok, Warn, Bad));
        // The stripe is inset the same amount at top and bottom, and the height check keeps it
        // from collapsing or going negative on short notices. Warn takes the stripe color over
        // Bad.
        if (StripeOn(Stripe, Ok, Warn, Bad) && Height > Ui.D(24)) {
            var c = Warn ? t.Warn : t.Bad;
            using (var br = new SolidBrush(c))
                e.Graphics.FillRectangle(br, Ui.D(6), Ui.D(10), Math.Max(2, Ui.D(3)), Height - Ui.D(20));
        }
    }
}

class InputFrame : Panel {
    public readonly TextBox Box = new TextBox();
    public InputFrame() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Box.BorderStyle = BorderStyle.None;
        Controls.Add(Box);
    }
    /// <summary>
    /// The font and colors are reassigned on every layout pass, so a theme change reaches the
    /// TextBox the next time the frame lays out. The box is then centered vertically by its
    /// PreferredHeight.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e) {
        Box.Font = Ui.F(10);
        Box.BackColor = Ui.T.Sub;
        Box.ForeColor = Ui.T.Text;
        Box.SetBounds(Ui.D(10), (Height - Box.PreferredHeight) / 2, Width - Ui.D(20), Box.PreferredHeight);
        base.OnLayout(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        var t = Ui.T;
        // Inside a Card, the frame clears to t.Card rather than the parent's BackColor, because
        // the card paints its own fill over its background.
        e.Graphics.Clear(Parent is Card ? t.Card : (Parent != null ? Parent.BackColor : t.Card));
        Ui.Box(e.Graphics, new Rectangle(0, 0, Width, Height), Ui.D(8), t.Sub, Box.Focused ? t.Accent : t.Line);
    }
}

class Hero : Panel {
    public readonly PowerBtn Power = new PowerBtn();
    public string Title = "", Status = "", Hint = "", Detail = "", Caption = "";
    public Color StatusColor, DetailColor;
    public Hero() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Controls.Add(Power);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        var t = Ui.T;
        g.Clear(t.Bg);
        Ui.Box(g, new Rectangle(0, 0, Width, Height), Ui.D(12), t.Card, t.Line);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // The text column starts to the right of Power, so Power must be placed before painting.
        // Caption sits under the button and takes its color from Power.On.
        int tx = Power.Right + Ui.D(14), tw = Width - tx - Ui.D(16);
        Ui.Txt(g, Caption, Ui.F(7.5f, true), new Rectangle(Power.Left, Power.Bottom - Ui.D(2), Power.Width, Ui.D(16)),
               Power.On ? t.Accent : t.Muted, TextFormatFlags.HorizontalCenter);
        Ui.Txt(g, Title, Ui.F(13f, true), new Rectangle(tx, Ui.D(16), tw, Ui.D(28)), t.Text, TextFormatFlags.EndEllipsis);
        int dot = Ui.D(9);
        using (var br = new SolidBrush(StatusColor))
            g.FillEllipse(br, tx + Ui.D(1), Ui.D(52) + Ui.D(3), dot, dot);
        Ui.Txt(g, Status, Ui.F(9.75f, true), new Rectangle(tx + dot + Ui.D(8), Ui.D(50), tw - dot - Ui.D(8), Ui.D(20)), StatusColor, TextFormatFlags.EndEllipsis);
        Ui.Txt(g, Hint, Ui.F(8.75f), new Rectangle(tx, Ui.D(74), tw, Ui.D(18)), t.Muted, TextFormatFlags.EndEllipsis);
        // Detail wraps, with an ellipsis, into whatever height remains below the hint. NeedH grows
        // the panel to make room for it.
        if (!String.IsNullOrEmpty(Detail))
            Ui.Txt(g, Detail, Ui.F(8.25f), new Rectangle(tx, Ui.D(93), tw, Height - Ui.D(96)), DetailColor,
                   TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
    }
    public const int BaseH = 116;
    public const int MaxDetailLines = 3;

    /// <summary>
    /// Returns BaseH when there is no detail. Otherwise it wraps the detail at the column width and
    /// counts rows as the wrapped height rounded up over one row. For example, 40 px of text with
    /// 14 px rows gives (40+13)/14 = 3. The count is clamped to 1..MaxDetailLines, and the rows
    /// beyond the first, divided by Ui.K and rounded up, are added to BaseH.
    /// </summary>
    public int NeedH(string detail, int widthPx) {
        if (String.IsNullOrEmpty(detail)) return BaseH;
        // The subtracted amount covers the power button and its margins, leaving the width the
        // Detail text wraps in. It is floored so a narrow panel still yields a usable width.
        int tw = widthPx - (Ui.D(14) + Ui.D(76) + Ui.D(14)) - Ui.D(16);   // power button + margin
        tw = Math.Max(Ui.D(80), tw);
        var fDetail = Ui.F(8.25f);

        // Measuring "Ag" gives one line's height including ascender and descender. The Max keeps
        // the later division from hitting zero.
        int rowH = Math.Max(1, Ui.Measure("Ag", fDetail).Height);

        int lines = (Ui.Measure(detail, fDetail, tw).Height + rowH - 1) / rowH;
        lines = Math.Max(1, Math.Min(MaxDetailLines, lines));

        return BaseH + (int)Math.Ceiling((lines - 1) * rowH / Ui.K);
    }

}

/// <summary>
/// Bad switches the value to a smaller font placed lower, in the Bad color, which overrides Off.
/// The corner bar is drawn in Line when Off, as a dotted Muted line when Dashed, and in Accent
/// otherwise.
/// </summary>
class Tile : Flat {
    public string Caption = "", Value = "—";
    public bool Bad, Dashed, Off;
    public Tile() { }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Begin(g);
        var t = Ui.T;
        Ui.Box(g, new Rectangle(0, 0, Width, Height), Ui.D(12), t.Card, t.Line);
        int pad = Ui.D(16);
        Ui.Txt(g, Caption, Ui.F(8.25f), new Rectangle(pad, Ui.D(12), Width - 2 * pad, Ui.D(18)), t.Muted, TextFormatFlags.EndEllipsis);
        Ui.Txt(g, Value, Ui.F(Bad ? 12f : 19f, true), new Rectangle(pad - Ui.D(1), Bad ? Ui.D(38) : Ui.D(30), Width - 2 * pad, Ui.D(40)),
               Bad ? t.Bad : (Off ? t.Muted : t.Text), TextFormatFlags.Default);
        using (var pen = new Pen(Off ? t.Line : (Dashed ? t.Muted : t.Accent), Math.Max(2, Ui.K * 2.5f))) {
            pen.StartCap = pen.EndCap = LineCap.Round;
            if (Dashed) pen.DashPattern = new float[] { 1.5f, 1.5f };
            g.DrawLine(pen, Width - Ui.D(42), Height - Ui.D(18), Width - Ui.D(16), Height - Ui.D(18));
        }
    }
}
