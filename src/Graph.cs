/*
 * Draws a card charting the last ten minutes of Data as two lines, route and direct, with a
 * legend, three labelled gridlines and three time labels. OnPaint sets the vertical scale from the
 * largest value and builds the X and Y mappings, then calls Series once per line. Series walks
 * Data in order, collecting points into one reusable list and calling Flush whenever a run breaks,
 * so the line is never joined across a gap. Samples whose Route is -1 within the window get a
 * short tick on the bottom edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

class Graph : Flat {
  public List<Sample> Data = new List<Sample>();
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    Begin(g);
    Theme t = Ui.T;
    Ui.Box(g, new Rectangle(0, 0, Width, Height), Ui.D(12), t.Card, t.Line);
    Font f = Ui.F(8.25f);

    Ui.Txt(g, L.T("graph_title"), f, new Rectangle(Ui.D(16), Ui.D(12), Width / 2, Ui.D(18)), t.Muted, TextFormatFlags.Default);
    // The legend is laid out right to left from the right margin: the direct label with its dashed
    // swatch first, then the route label with its solid swatch further left.
    int xr = Width - Ui.D(16);
    string la = L.T("graph_direct"), lb = L.T("graph_route");
    Size szA = Ui.Measure(la, f);
    xr -= szA.Width;
    Ui.Txt(g, la, f, new Rectangle(xr, Ui.D(12), szA.Width + 2, Ui.D(18)), t.Muted, TextFormatFlags.Default);
    using (var p = new Pen(t.Muted, Math.Max(1.5f, Ui.K * 1.5f))) { p.DashPattern = new[] { 2f, 2f }; g.DrawLine(p, xr - Ui.D(24), Ui.D(20), xr - Ui.D(8), Ui.D(20)); }
    xr -= Ui.D(36);
    Size szB = Ui.Measure(lb, f);
    xr -= szB.Width;
    Ui.Txt(g, lb, f, new Rectangle(xr, Ui.D(12), szB.Width + 2, Ui.D(18)), t.Muted, TextFormatFlags.Default);
    using (var p = new Pen(t.Accent, Math.Max(2f, Ui.K * 2f))) { g.DrawLine(p, xr - Ui.D(24), Ui.D(20), xr - Ui.D(8), Ui.D(20)); }

    Rectangle plot = new Rectangle(Ui.D(44), Ui.D(38), Width - Ui.D(44) - Ui.D(16), Height - Ui.D(38) - Ui.D(28));
    DateTime now = DateTime.Now; DateTime from = now.AddMinutes(-10);
    long max = 0;
    foreach (Sample s in Data) { if (s.Route > max) max = s.Route; if (s.Direct > max) max = s.Direct; }
    // The top of the scale is the largest value plus 15 percent, rounded up to a multiple of 50;
    // for example a max of 130 gives 149.5, which rounds up to 150. With no positive value it
    // falls back to 200.
    long top = max <= 0 ? 200 : (long)(Math.Ceiling(max * 1.15 / 50.0) * 50);
    Font fs = Ui.F(7.5f);
    using (var gridP = new Pen(t.Line)) {  // horizontal gridlines with latency labels
      // Gridlines sit at 0, half and full scale; the integer label top*i/2 gives 0, 75, 150 for a
      // top of 150.
      for (int i = 0; i <= 2; i++) { int y = plot.Bottom - (int)(plot.Height * i / 2.0); g.DrawLine(gridP, plot.Left, y, plot.Right, y);
        string lab = (top * i / 2).ToString(); Size szl = Ui.Measure(lab, fs); Ui.Txt(g, lab, fs, new Rectangle(plot.Left - szl.Width - Ui.D(8), y - szl.Height / 2, szl.Width + 2, szl.Height), t.Muted, TextFormatFlags.Default); } }
    string[] lbls = { L.T("graph_m10"), L.T("graph_m5"), L.T("graph_now") };
    // The left label starts at its tick, the right one ends at its tick and the middle one is
    // centred on it, so none spills past the plot edges.
    for (int i = 0; i < 3; i++) { Size szl = Ui.Measure(lbls[i], fs); int x = plot.Left + (int)(plot.Width * i / 2.0); int lx = i == 0 ? 0 : i == 2 ? szl.Width : szl.Width / 2;
      Ui.Txt(g, lbls[i], fs, new Rectangle(x - lx, plot.Bottom + Ui.D(6), szl.Width + 2, szl.Height), t.Muted, TextFormatFlags.Default); }
    // With no samples the axes are still drawn, but a waiting message replaces the lines.
    if (Data.Count == 0) { Ui.Txt(g, L.T("graph_wait"), f, plot, t.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }

    // X maps the 600-second window starting at from onto the plot width.
    Func<DateTime, float> X = delegate(DateTime tt) { return plot.Left + (float)((tt - from).TotalSeconds / 600.0 * plot.Width); };
    // Y clamps values above top so they sit on the top edge rather than leaving the plot.
    Func<long, float> Y = delegate(long v) { return plot.Bottom - (float)((double)Math.Min(v, top) / top * plot.Height); };
    using (Pen pd = new Pen(t.Muted, Math.Max(1.5f, Ui.K * 1.5f))) { pd.DashPattern = new[] { 2f, 2f }; Series(g, pd, X, Y, false, from); }
    using (Pen pr = new Pen(t.Accent, Math.Max(2f, Ui.K * 2.2f))) { pr.LineJoin = System.Drawing.Drawing2D.LineJoin.Round; Series(g, pr, X, Y, true, from); }
    // Only samples inside the window get a tick, matching the window Series draws.
    using (Pen pk = new Pen(t.Bad, Math.Max(2f, Ui.K * 2f))) foreach (Sample s in Data) if (s.Route == -1 && s.T >= from) { float x = X(s.T); g.DrawLine(pk, x, plot.Bottom - Ui.D(6), x, plot.Bottom); }
  }
  // Gaps (>95s between samples or missing values) break the line – never interpolated.
  private void Series(Graphics g, Pen pen, Func<DateTime, float> X, Func<long, float> Y, bool route, DateTime from) {
    List<PointF> seg = new List<PointF>(); DateTime last = DateTime.MinValue;
    foreach (Sample s in Data) {
      long v = route ? s.Route : s.Direct;
      // Three things end the current run: a negative value, more than 95 seconds since the
      // previous sample, or a sample before the window. The run is flushed before the current
      // point is added, so that point starts a new run.
      if (v < 0 || (last != DateTime.MinValue && (s.T - last).TotalSeconds > 95) || s.T < from) Flush(g, pen, seg);
      if (v >= 0 && s.T >= from) seg.Add(new PointF(X(s.T), Y(v)));
      // last is updated even for skipped samples, so the 95-second check always measures from the
      // sample just before.
      last = s.T;
    }
    Flush(g, pen, seg);
  }
  private static void Flush(Graphics g, Pen pen, List<PointF> pts) {
    // A run of one point is drawn as a 5 px dot, because DrawLines needs at least two points.
    if (pts.Count == 1) { using (var b = new SolidBrush(pen.Color)) g.FillEllipse(b, pts[0].X - 2.5f, pts[0].Y - 2.5f, 5, 5); }
    else if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
    // Clearing lets Series keep filling the same list for the next run.
    pts.Clear();
  }
}
