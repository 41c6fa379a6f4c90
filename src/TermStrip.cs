/*
 * Draws a card of stacked rows. Each row has a coloured dot, a main text, an optional muted
 * sub-text on one or two lines and an optional link on the right. Row heights come from TermRow.H
 * in unscaled units, scaled through Ui.D. RowAt repeats the same stacking as OnPaint, starting at
 * PadV, to find the row under the mouse. That row drives the hover highlight, the hand cursor, the
 * tooltip, and clicks that pass the row's Url to Open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// H is 24 for a text-only row, 42 with a Sub, and 58 when Sub2 asks for two sub-lines.
/// </summary>
class TermRow { public Color Dot; public string Text, Sub, Link, Url; public bool Muted, Sub2; public string Tip; public int H { get { return Sub == null ? 24 : (Sub2 ? 58 : 42); } } }

class TermStrip : Flat {
  public readonly List<TermRow> Rows = new List<TermRow>();
  private readonly ToolTip tip = new ToolTip();
  private int hoverRow = -1;
  public const int PadV = 9;
  /// <summary>
  /// TotalH starts from 18 plus the row heights; an empty strip adds 24 so it still has some
  /// height.
  /// </summary>
  public int TotalH { get { int h = 18; foreach (TermRow r in Rows) h += r.H; return Rows.Count == 0 ? h + 24 : h; } }
  /// <summary>Lines the Sub will occupy at this width (scaled px) – mirrors OnPaint</summary>
  public static int SubLines(TermRow r, int width) {
    if (r == null || r.Sub == null) return 0;
    int tx = Ui.D(16) + Ui.D(9) + Ui.D(9); // left margin, dot and gap before the text
    // Room for the link is kept only when it is present, just as OnPaint does on the sub-line.
    int link = r.Link != null ? Ui.Measure(r.Link, Ui.F(8.75f, true)).Width + Ui.D(12) : 0;
    Size sm = Ui.Measure(r.Sub, Ui.F(8.25f), width - tx - Ui.D(16) - link);
    int one = Ui.Measure("Ag", Ui.F(8.25f)).Height;
    // The measured height is compared with the height of one line: up to 1.5 lines counts as 1, up
    // to 2.5 as 2, and anything taller as 3. With a 14 px line, 21 px gives 1 and 35 px gives 2.
    return sm.Height <= one * 5 / 2 ? (sm.Height <= one * 3 / 2 ? 1 : 2) : 3;
  }
  /// <summary>
  /// Each row height is scaled on its own, as OnPaint does, so hit-testing stays in step with the
  /// drawing.
  /// </summary>
  private int RowAt(Point p) { int y = Ui.D(TermStrip.PadV); for (int i = 0; i < Rows.Count; i++) { int h = Ui.D(Rows[i].H); if (p.Y >= y && p.Y < y + h) return i; y += h; } return -1; }
  protected override void OnMouseMove(MouseEventArgs e) {
    int i = RowAt(e.Location);
    // The strip repaints only when the hovered row changes, not on every mouse move.
    if (i != hoverRow) { hoverRow = i; Invalidate(); }
    Cursor = i >= 0 && Rows[i].Url != null ? Cursors.Hand : Cursors.Default;
    // The tooltip shows Text plus Tip, or Sub when there is no Tip.
    string txt = i >= 0 ? Rows[i].Text + (Rows[i].Tip != null ? "\n" + Rows[i].Tip : (Rows[i].Sub != null ? "\n" + Rows[i].Sub : "")) : null;
    // SetToolTip is called only when the text changes; a null text is passed as an empty string.
    if (txt != tipText) { tipText = txt; tip.SetToolTip(this, txt ?? ""); }  // tooltip always, even on the "…" truncated label
    base.OnMouseMove(e);
  }
  private string tipText;
  protected override void OnMouseLeave(EventArgs e) { if (hoverRow != -1) { hoverRow = -1; Invalidate(); } base.OnMouseLeave(e); }
  public Action<string> Open;
  /// <summary>
  /// Open may be null, in which case a click on a link row does nothing.
  /// </summary>
  protected override void OnMouseClick(MouseEventArgs e) { int i = RowAt(e.Location); if (i >= 0 && Rows[i].Url != null && Open != null) Open(Rows[i].Url); base.OnMouseClick(e); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    Begin(g);
    Theme t = Ui.T;
    Ui.Box(g, new Rectangle(0, 0, Width, Height), Ui.D(12), t.Card, t.Line);
    Font fA = Ui.F(8.75f), fB = Ui.F(8.25f), fL = Ui.F(8.75f, true);
    int px = Ui.D(16), dia = Ui.D(9), rh = Ui.D(24);
    int y = Ui.D(PadV);
    int tx = px + dia + Ui.D(9);
    for (int i = 0; i < Rows.Count; i++) {
      TermRow r = Rows[i];
      using (SolidBrush b = new SolidBrush(r.Dot)) g.FillEllipse(b, px, y + (rh - dia) / 2, dia, dia);
      // A link shares the main line only on rows without a Sub; otherwise it goes on the sub-line.
      int ln = r.Sub == null && r.Link != null ? Ui.Measure(r.Link, fL).Width + Ui.D(12) : 0;
      Ui.Txt(g, r.Text, r.Sub != null ? fL : fA, new Rectangle(tx, y, Width - tx - Ui.D(16) - ln, rh), r.Muted ? t.Muted : t.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
      if (r.Sub != null) {
        // The sub-line starts 4 px above the end of the main band, which tucks it up under the
        // main text.
        int sy = y + rh - Ui.D(4), sh = Ui.D(18), link = 0;
        if (r.Link != null) { link = Ui.Measure(r.Link, fL).Width; Color c = hoverRow == i ? t.AccentHover : t.Accent;
          Ui.Txt(g, r.Link, fL, new Rectangle(Width - Ui.D(16) - link, sy, link + 2, sh), c, TextFormatFlags.VerticalCenter);
          // On hover the link is underlined, and 12 px of spacing is added so the sub-text stops
          // short of it.
          if (hoverRow == i) using (Pen up = new Pen(c)) g.DrawLine(up, Width - Ui.D(16) - link, sy + sh - Ui.D(2), Width - Ui.D(16), sy + sh - Ui.D(2)); link += Ui.D(12); }
        if (r.Sub2)
          Ui.Txt(g, r.Sub, fB, new Rectangle(tx, sy + Ui.D(1), Width - tx - Ui.D(16) - link, sh * 2), t.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
        else
          Ui.Txt(g, r.Sub, fB, new Rectangle(tx, sy, Width - tx - Ui.D(16) - link, sh), t.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
      } else if (r.Link != null) {
        int lw = Ui.Measure(r.Link, fL).Width;
        Ui.Txt(g, r.Link, fL, new Rectangle(Width - Ui.D(16) - lw, y, lw + 2, rh), hoverRow == i ? t.AccentHover : t.Accent, TextFormatFlags.VerticalCenter);
      }
      // Rows advance by the scaled H, the same step RowAt uses.
      y += Ui.D(r.H);
    }
  }
}
