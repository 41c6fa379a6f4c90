/*
 * Builds the tray icon and menu, switches the window between its views and sizes them to fit the
 * screen, and fills the settings page. It also runs the route's states: on or off, the automatic
 * fallback to a direct connection with a probe that watches for the route's return, and UDP mode
 * with its fallback to TCP. The methods share the settings object st (saved after each change),
 * the fallback state ad, the listener state route, the probe process and baseInfo, which is the
 * config received for the key. Most state changes follow the same order: change st, Save, write a
 * log line, ApplyConfig with a reason, then refresh the UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class MainForm : Form, IMessageFilter
{
   /// <summary>
   /// Makes one tray icon per status colour. The menu items are created with empty text, and
   /// TrayTexts fills it in, so the same call can relabel them later.
   /// </summary>
   private void BuildTray()
   {
      icoOk = Ui.TrayIcon(ColorTranslator.FromHtml("#1d8a4b"));
      icoBad = Ui.TrayIcon(ColorTranslator.FromHtml("#c0392b"));
      icoWait = Ui.TrayIcon(ColorTranslator.FromHtml("#d99a2b"));
      icoOff = Ui.TrayIcon(ColorTranslator.FromHtml("#8a929c"));

      ContextMenuStrip menu = new ContextMenuStrip();
      trayOpen = new ToolStripMenuItem("", null, delegate { ShowFromTray(); });
      trayOpen.Font = new Font(menu.Font, FontStyle.Bold);
      menu.Items.Add( trayOpen );
      trayRoute = new ToolStripMenuItem("", null, delegate { ToggleRoute(); });
      menu.Items.Add( trayRoute );
      trayRestart = new ToolStripMenuItem("", null, delegate { RestartRoute(); });
      menu.Items.Add( trayRestart );
      menu.Items.Add( new ToolStripSeparator() );
      trayQuit = new ToolStripMenuItem("", null, delegate { Quit(); });
      menu.Items.Add( trayQuit );

      tray = new NotifyIcon();
      // The tray starts with the waiting icon and the "starting" text until a status is known.
      tray.Icon = icoWait;
      tray.Text = L.T("tray_starting");
      tray.ContextMenuStrip = menu;
      tray.Visible = true;
      tray.MouseClick += delegate(object s, MouseEventArgs e)
      {
         if (e.Button == MouseButtons.Left) ShowFromTray();
      };
      // a balloon raised for a notice acts like the notice's own button when clicked
      tray.BalloonTipClicked += delegate
      {
         // The pending notice is taken and cleared before it is acted on, so a later balloon that
         // has no notice only opens the window.
         Notice nb = balloonNotice;
         balloonNotice = null;
         if (nb != null) NoticeClicked(nb, "щелчок по шарику"); else ShowFromTray();
      };
      TrayTexts();
   }

   private void TrayTexts()
   {
      trayOpen.Text = L.T("tray_open");
      // The route item offers the opposite of the current state, so it must be relabelled after
      // each toggle.
      trayRoute.Text = L.T(st.RouteOn ? "tray_route_off" : "tray_route_on");
      trayRestart.Text = L.T("tray_restart");
      trayQuit.Text = L.T("tray_quit");
   }

   /// <summary>
   /// Clearing loginLeft makes the message show on its own until a remaining value is set again.
   /// </summary>
   private void SetLoginStatus(Msg m) { loginMsg = m; loginLeft = null; ShowLoginStatus(); }

   private void ShowLoginStatus()
   {
      // The label may not exist yet, or may already be disposed when the form closes.
      if (loginStatus == null || loginStatus.IsDisposed) return;
      if (loginMsg == null) loginStatus.Text = "";
      else { loginStatus.Text = loginLeft == null ? loginMsg.ToString() : L.F("l_left", loginMsg, loginLeft); }
   }

   private void ShowView(string v)
   {
      // Exactly one of the four panels stays visible; checkView may not have been built yet.
      view = v;
      mainView.Visible = (v == "main");
      settingsView.Visible = (v == "settings");
      loginView.Visible = (v == "login");
      if (checkView != null) checkView.Visible = (v == "check");
      bSettings.Visible = (v != "login");
      // Inside settings or check, the header button turns into a "done" button with a back glyph.
      // Its width is recomputed for the new text, and its right edge is kept at D(464).
      bool inner = (v == "settings" || v == "check");
      bSettings.Text = L.T(inner ? "btn_done" : "btn_settings");
      bSettings.GlyphKind = inner ? "back" : "gear";
      bSettings.Width = bSettings.PreferredW;
      bSettings.Location = new Point(D(464) - bSettings.Width, D(15));
      PlaceHeadIcons();
      // Entering check or settings refreshes the content and scrolls back to the top.
      if (v == "check") { RefreshCheck(); checkView.AutoScrollPosition = Point.Empty; }
      if (v == "settings") { FillSettings(); settingsView.AutoScrollPosition = Point.Empty; }
      if (v == "login")
      {
         // Skipping the login makes sense only when a config from an earlier run or install
         // already exists.
         lnkSkip.Visible = (baseInfo != null);
         if (loginTok == null) SetLoginButtons(true);
      }
      RefreshNotice();
   }

   // Row layout of the notice's trial consent, in pixels from the row's top: the text first,
   // then the checkbox line (its text starts right of the box), then the terms links under it.
   // The heights follow the measured text.
   public static TrialRowBox TrialRowLayout(LinkLabel cons, LinkLabel terms, int tw, int th)
   {
      // Taking each D(n) as n, with tw=300, th=40 and both links 16 high: ConsW=max(60,274)=274,
      // ConsY=10+40+7=57, ConsH=max(18,16)=18, TermsY=57+18+4=79 and H=79+16+10=105.
      TrialRowBox r = new TrialRowBox();
      r.ConsW = Math.Max(Ui.D(60), tw - Ui.D(26));
      r.ConsY = Ui.D(10) + th + Ui.D(7);
      r.ConsH = Math.Max(Ui.D(18), LinkH(cons, r.ConsW));
      r.TermsY = r.ConsY + r.ConsH + Ui.D(4);
      r.TermsH = LinkH(terms, tw);
      r.H = r.TermsY + r.TermsH + Ui.D(10);
      return r;
   }

   // the height of a notice row without the consent: at least 52, more for taller text
   public static int NoticeRowH(int th) { return Math.Max(Ui.D(52), th + Ui.D(20)); }

   private void Relayout()
   {
      // Does nothing until the root panel exists.
      if (root == null) return;
      int y = D(64);
      // The notice shows only in the main view, and only while its Tag holds a notice.
      notice.Visible = (notice.Tag != null) && (view == "main");
      if (notice.Visible)
      {
         // the corner button takes its width from the bar, the rest is padding
         int tw = (noticeBtn.Visible ? D(IW) - noticeBtn.Width - D(9) : D(IW)) - D(26);
         // Measuring against a width of at least 80 keeps the text height sensible when the bar is
         // very narrow.
         int th = Ui.Measure(noticeText.Text, noticeText.Font, Math.Max(D(80), tw)).Height;
         bool cons = noticeConsentRow;
         TrialRowBox tr = cons ? TrialRowLayout(noticeConsentText, noticeTerms, tw, th) : null;
         notice.SetBounds(D(16), y, D(IW), cons ? tr.H : NoticeRowH(th));
         // the button is kept centered on the row whatever its height
         noticeBtn.Location = new Point(notice.Width - noticeBtn.Width - D(9), (notice.Height - noticeBtn.Height) / 2);
         if (cons)
         {
            // the trial's consent: checkbox and terms links (row layout above)
            noticeText.SetBounds(D(16), D(10), tw, th + D(2));
            noticeConsent.SetBounds(D(16), tr.ConsY + D(1), D(18), D(18));
            noticeConsentText.SetBounds(D(42), tr.ConsY, tr.ConsW, tr.ConsH);
            noticeTerms.SetBounds(D(16), tr.TermsY, tw, tr.TermsH);
         }
         else
         {
            // Without the consent, the text fills the whole row height and stops 26 pixels short
            // of the button or the bar's edge.
            noticeText.SetBounds(D(16), 0, (noticeBtn.Visible ? noticeBtn.Left : notice.Width) - D(26), notice.Height);
         }
         y += notice.Height + D(12);
      }
      // The login view asks for the taller of the login and main heights.
      int want = D(view == "login" ? Math.Max(mainH, loginH) : mainH);
      // The height is capped by the screen but never below 240. Example: want=600 with 700
      // available and y=64 gives min(600, max(240,636))=600 and no scroll; with 500 available it
      // gives 436, so scrolling turns on.
      int avail = Math.Min(want, Math.Max(D(240), AvailClientH() - y));
      bool scroll = avail < want;
      // When scrolling, the width grows by the scrollbar so the bar does not cover any content.
      int vw = scroll ? SystemInformation.VerticalScrollBarWidth : 0;
      foreach (Panel p in new Panel[] { mainView, loginView })
      {
         if (p == null) continue;
         // The scroll position is reset before AutoScroll is turned off, so the content is not
         // left shifted.
         if (p.AutoScroll != scroll) { if (!scroll) p.AutoScrollPosition = Point.Empty; p.AutoScroll = scroll; }
         p.SetBounds(0, y, D(480) + vw, avail);
      }
      foreach (Panel p in new Panel[] { settingsView, checkView })
         if (p != null) p.SetBounds(0, y, D(480), avail);
      root.Size = new Size(D(480) + vw, y + avail);
      ClientSize = root.Size;
      // Logs only when the fit changes, not on every relayout.
      if (scroll != scrollLogged)
      {
         scrollLogged = scroll;
         Log.W("высота окна: " + (scroll ? "содержимое " + want + " px выше рабочей области экрана — видно " + avail + " px, остальное прокруткой" : "помещается без прокрутки (" + want + " px)"));
      }
      // Skipped in quiet mode and before the window is shown. Screen errors are swallowed, because
      // the move is only cosmetic.
      if (!Opt.QuietUi && IsHandleCreated && Visible)
      {
         try
         {
            // a window that grew past the bottom of the work area is moved back up into view
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            if (Bottom > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height);
         }
         catch { }
      }
   }

   /// <summary>
   /// Returns the screen work-area height minus the window frame. The frame is read from the live
   /// window when possible and otherwise estimated from the caption and border sizes. If the screen
   /// cannot be found, a very large value lifts the cap.
   /// </summary>
   private int AvailClientH()
   {
      int screen;
      try { screen = Screen.FromControl(this).WorkingArea.Height; }
      catch { return Int32.MaxValue / 2; }
      int chrome = (IsHandleCreated && Height > ClientSize.Height) ? Height - ClientSize.Height : SystemInformation.CaptionHeight + 2 * SystemInformation.FixedFrameBorderSize.Height;
      return screen - chrome;
   }

   private void FillSettings()
   {
      // loading is held up while the controls are filled, which marks the changes as programmatic;
      // it drops again at the end.
      loading = true;
      cAuto.SetSilent(st.AutoStart);
      cUpd.SetSilent(st.AutoUpdate);
      cNotify.SetSilent(st.Notify);
      cAutoDirect.SetSilent(st.AutoDirect);
      // While a UDP question is pending, the checkbox keeps its current state.
      if (!udpAsking) cUdp.SetSilent(st.UdpMode);
      tPort.Text = st.Port.ToString();
      ShowPortHint();
      FillEntries();
      segTheme.SetSilent( Array.IndexOf(ThemeKeys, st.Theme) );
      segLang.SetSilent( Array.IndexOf(L.Keys, st.Lang) );
      updLabel.Text = updStatus != null ? ShortUpd(updStatus) : L.T("s_not_checked");
      if (token != null)
      {
         string name = Json.Str(me, "name"), un = Json.Str(me, "username");
         // Shows "name @username", trimmed, and falls back to the generic signed-in text when both
         // are missing.
         accTitle.Text = ((name ?? "") + (un != null ? " @" + un : "")).Trim();
         if (accTitle.Text == "") accTitle.Text = L.T("a_signed_in");
         string exp = Expires();
         // The first match wins: blocked, then no trial, then ended, then an expiry date,
         // otherwise empty.
         accSub.Text = accessBlocked ? L.T("a_blocked")
                     : NoTrial()     ? L.T("a_no_trial")
                     : accessEnded   ? L.T(EndedKey("a_ended"))
                     : exp != null   ? L.F("a_until", exp) : "";
         // Red only for an access that ended while a trial existed.
         accSub.ForeColor = accessEnded && !NoTrial() ? Ui.T.Bad : Ui.T.Muted;
         accBtn.Kind = 1; accBtn.Text = L.T("sign_out");
         accAllBtn.Enabled = true;
      }
      else
      {
         accTitle.Text = L.T("a_signed_out");
         accSub.Text = L.T(baseInfo != null ? "a_installer_key" : "a_need_login");
         accSub.ForeColor = Ui.T.Muted;
         accBtn.Kind = 0; accBtn.Text = L.T("sign_in");
         accAllBtn.Enabled = false;
      }
      accBtn.Invalidate(); accAllBtn.Invalidate();
      loading = false;
   }

   // the entry choice: "auto" first, then the entries offered by the setup
   private void FillEntries()
   {
      // the choices are refilled silently, so rebuilding them does not count as a user's pick
      if (segEntry == null || segEntry.IsDisposed) return;
      // The previous flag is restored rather than cleared, so a call made from FillSettings leaves
      // loading raised.
      bool was = loading; loading = true;
      entryNodes.Clear();
      List<string> labels = new List<string>();
      // Index 0 is always "auto"; entryNodes and labels grow in step, so an index maps a label to
      // its node.
      entryNodes.Add("auto"); labels.Add(L.T("entry_auto_best"));
      foreach (KeyValuePair<string, string> kv in Entries())
      {
         entryNodes.Add(kv.Key); labels.Add(kv.Value);
      }
      // keep the chosen entry selectable when the setup has no groups
      if (entryNodes.IndexOf(st.Entry) < 0 && !EntryRules.HasGroups(baseInfo))
      {
         // For example, a saved entry "x" that is not offered, with no groups in the setup, is
         // appended under NodeLabel("x"). With groups it is not added, and the selection below
         // falls back to index 0.
         entryNodes.Add(st.Entry); labels.Add(NodeLabel(st.Entry));
      }
      segEntry.Items = labels.ToArray();
      segEntry.SetSilent(Math.Max(0, entryNodes.IndexOf(st.Entry)));
      loading = was;
   }

   private void ApplyPort()
   {
      int v;
      // Accepts only 1025–65535. An invalid value shows the error and saves nothing.
      if (!Int32.TryParse(tPort.Text, out v) || v < 1025 || v > 65535)
      {
         portHint.ForeColor = Ui.T.Bad;
         portHint.Text = L.T("s_port_bad");
         return;
      }
      if (v == st.Port)
      {
         ShowPortHint(); // nothing changed — drop a previous warning about it
         return;
      }
      // A new port is saved, logged and applied, and the hint turns green with the new port.
      st.Port = v;
      st.Save();
      Log.W("настройка: порт " + v);
      ApplyConfig("порт");
      portHint.ForeColor = Ui.T.Good;
      portHint.Text = L.F("s_port_changed", st.Port);
      RefreshAll();
   }

   // warns when port 1080 is wanted but taken by someone else; otherwise the usual hint
   private void ShowPortHint()
   {
      if (portHint == null || portHint.IsDisposed) return;
      // "Lost" means 1080 is wanted, someone is known to hold it, and this program does not have
      // it.
      bool lost = route.Want1080 && route.Busy1080 != null && !route.Has1080;
      portHint.ForeColor = lost ? Ui.T.Warn : Ui.T.Muted;
      portHint.Text = lost ? Busy1080Hint() : PortHintText();
   }

   private string Busy1080Hint()
   {
      return L.F("p1080_busy", st.Port);
   }

   // the terminal row's line for a lost 1080
   private string Busy1080Short()
   {
      return L.F("term_1080_sub", st.Port);
   }

   private static string ShortUpd(Msg status)
   {
      if (status.Key == "u_latest") return L.T("u_latest_short");
      return status.ToString();
   }

   private string PortHintText()
   {
      if (!route.Has1080)
         return L.F("s_port_hint", st.Port);
      return L.F("s_port_hint_1080", st.Port);
   }

   // The ports listened on: the user's one, and 1080 beside it while it is held.
   private int[] ProxyPorts()
   {
      // Passes 0 as the second port when 1080 is not held.
      return Route.Ports(st.Port, route.Has1080 ? Opt.Port1080 : 0);
   }

   // The 1080 leg of the listeners: none when not wanted; while running, only if 1080 is
   // already held; otherwise only if 1080 is free.
   private int ExtraPort()
   {
      // Updates route.Want1080 as a side effect, which ShowPortHint then reads.
      route.Want1080 = Route.Want1080For(st.Port);
      if (!route.Want1080) return 0;
      // While running, 1080 is kept only if it is already held and is never grabbed anew. Before a
      // start, it is taken only if free.
      if (route.Running) return route.Has1080 ? Opt.Port1080 : 0;
      return Route.Port1080Free() ? Opt.Port1080 : 0;
   }

   // A remembered entry that the key no longer offers is reset to "auto" without a notice.
   private void ResetStaleEntry(string why)
   {
      // Returns early when the saved entry is still offered by the current config.
      if (!EntryRules.Stale(st.Entry, baseInfo)) return;
      Log.W("выбор входа: «" + st.Entry + "» нет среди входов ключа (группы "
            + String.Join("/", EntryRules.Offered(baseInfo).ToArray())
            + ") — сброшен на «авто» без сообщения (" + why + ")");
      // Saved at once, and hour is cleared as in the other entry and mode changes.
      st.Entry = "auto";
      st.Save();
      hour.Clear();
   }

   private void ToggleRoute()
   {
      // With no config there is nothing to route, so the user is sent to the main or login view
      // instead.
      if (baseInfo == null) { ShowView(token != null ? "main" : "login"); return; }
      // Any direct fallback ends first, so the toggle acts on the real route.
      LeaveAutoDirect("маршрут выключен кнопкой");
      st.RouteOn = !st.RouteOn;
      st.Save();
      if (!st.RouteOn) hour.Clear();
      Log.W(st.RouteOn ? "маршрут включён (кнопка)" : "маршрут выключен (кнопка) — терминал идёт напрямую, sslocal с [bypass_all]");
      // Cleared so a new failure after the toggle is reported again.
      failNotified = false;
      ApplyConfig(st.RouteOn ? "маршрут включён" : "маршрут выключен");
      SetChecking();
   }

   private void SetAutoDirect(bool on)
   {
      st.AutoDirect = on;
      st.Save();
      Log.W("настройка: автопереход напрямую " + (on ? "вкл" : "выкл"));
      // The config is rebuilt only when the fallback was active, to bring the route back.
      if (!on && ad.Active)
      {
         LeaveAutoDirect("настройка выключена");
         ApplyConfig("автопереход выключен — маршрут");
      }
      RefreshAll();
   }

   /// <summary>
   /// d is the direct measurement in milliseconds. The state is entered before ApplyConfig, so the
   /// rebuilt config sends traffic direct, and the old probe result is dropped.
   /// </summary>
   private void EnterAutoDirect(long d)
   {
      ad.Enter(DateTime.Now);
      report.AutoDirectEnter(DateTime.UtcNow);
      lastProbe = null;
      Log.W("автопереход напрямую: маршрут не ответил " + AutoDirect.AD_FAILS + " раза подряд (" + (lastRouteErr ?? "?") + "), напрямую " + d + " мс — терминал идёт напрямую, проверяем входы пробой");
      ApplyConfig("автопереход напрямую");
      failNotified = false;
      Notify(new Msg("b_ad_down"), new Msg("b_ad_down_text"), ToolTipIcon.Warning);
   }

   private void LeaveAutoDirect(string why)
   {
      // Does nothing when not in the fallback. The time spent direct is measured before Leave
      // changes the state.
      if (!ad.Active) return;
      TimeSpan span = DateTime.Now - ad.Since;
      ad.Leave(DateTime.Now);
      report.AutoDirectLeave(DateTime.UtcNow);
      StopProbe();
      Log.W("выход из автоперехода (" + why + "), напрямую провели " + (int)span.TotalMinutes + " мин " + span.Seconds + " с");
   }

   // Brings the probe in step with the state: while direct, the probe runs on its own port
   // through the routed entries; it is restarted only when its config changed.
   private void SyncProbe(string why)
   {
      // Outside the fallback the probe is stopped. Inside it, a port is reused while
      // Route.ProbePortOk accepts it, otherwise a free one is picked.
      if (!ad.Active) { StopProbe(); return; }
      string text, aclText, aclName;
      try
      {
         if (probePort == 0 || !Route.ProbePortOk(probePort, st.Port)) probePort = Route.FreePort(st.Port);
         text = BuildCfg(probePort, false, 0, out aclText, out aclName);
      }
      catch (Exception e) { Log.W("проба: настройки не собраны: " + e.Message); return; }
      // The file is rewritten only when its text differs. A rewrite restarts a running probe; a
      // stopped probe is started either way.
      bool write = Store.ReadOrNull(Route.ProbeCfgPath) != text;
      if (write)
      {
         try { Store.WriteAtomic(Route.ProbeCfgPath, text); }
         catch (Exception e) { Log.W("проба: sslocal-probe.json не записан: " + e.Message); return; }
      }
      if (write && probe.Running)
      {
         Log.W("проба: настройки изменились (" + why + ") — перезапуск");
         probe.Restart(probePort);
      }
      else if (!probe.Running) probe.Start(probePort);
      if (write)
      {
         // A new config resets the success count, so earlier answers do not count toward the
         // route's return.
         ad.ProbeOk = 0;
         lastProbe = null;
      }
   }

   private void StopProbe()
   {
      probe.Stop();
      // Deleting the file makes the next SyncProbe see a difference and write a fresh config.
      if (File.Exists(Route.ProbeCfgPath)) Store.Del(Route.ProbeCfgPath);
      probePort = 0;
      lastProbe = null;
   }

   // Respawns a probe that failed to start on a fresh port; otherwise keeps it running.
   private void EnsureProbe()
   {
      // A probe that failed to start loses its port and config file, so SyncProbe picks a new port
      // and writes again. Otherwise probe.Ensure keeps it on the current port.
      if (!ad.Active) return;
      if (!probe.Running && probe.LastErr != null)
      {
         Log.W("проба не запущена (" + probe.LastErr.Ru() + ") — пробуем снова на другом порту");
         probe.Stop();
         Store.Del(Route.ProbeCfgPath);
         probePort = 0;
         SyncProbe("повтор");
         return;
      }
      probe.Ensure(probePort);
   }

   private void ReturnToRoute(long p)
   {
      // p is the last probe time in milliseconds. Leaving the fallback before ApplyConfig makes
      // the config route again.
      LeaveAutoDirect("маршрут вернулся: проба ответила " + AutoDirect.AD_BACK + " раза подряд, последний " + p + " мс");
      ApplyConfig("маршрут вернулся"); // sslocal with the entries comes back
      Notify(new Msg("b_route_back"), new Msg("b_ad_back_text", p), ToolTipIcon.Info);
   }

   // Only changes that come from a user's action are applied; automatic ones are logged and ignored.
   private void SetUdpMode(bool on, string from)
   {
      // The origin is checked by UdpRowRules.UserOrigin; any other origin is logged and leaves the
      // setting unchanged.
      if (!UdpRowRules.UserOrigin(from))
      {
         Log.W("режим UDP: смена не по действию человека (" + (from ?? "?") + ") — не меняем");
         return;
      }
      st.UdpMode = on;
      st.Save();
      hour.Clear();
      Log.W("настройка: Плохая сеть (UDP) " + (on ? "вкл" : "выкл") + " (" + from + ")");
      // The checkbox is updated silently so its handler does not fire a second change.
      if (cUdp != null) cUdp.SetSilent(on);
      ad.RetryUdp();
      ApplyConfig(on ? "режим UDP включён" : "режим UDP выключен");
      RefreshAll();
   }

   private void RetryUdp(string why)
   {
      // Does nothing unless ad agrees to retry. The config is rebuilt only when one exists.
      if (!ad.RetryUdp()) return;
      Log.W("режим UDP: снова пробуем UDP (" + why + ")");
      if (baseInfo != null) ApplyConfig("снова UDP: " + why);
   }

   private void FallToTcp(long d)
   {
      // Records the fallback time and clears hour before the config is rebuilt for TCP.
      ad.FallToTcp(DateTime.Now);
      report.UdpFallback();
      hour.Clear();
      Log.W("UDP не проходит: замер через маршрут не ответил " + AutoDirect.UDP_FAILS + " раза подряд (" + (lastRouteErr ?? "?") + "), напрямую " + d + " мс — обычный режим (sslocal, TCP); снова UDP — при смене сети, перезапуске, переключателе");
      ApplyConfig("UDP не проходит — обычный режим");
      Notify(new Msg("b_udp_down"), new Msg("b_udp_down_text"), ToolTipIcon.Warning);
   }

   // UDP entries by weight, highest first. A row with a broken field is skipped with a log
   // line (logged again only when the set of skipped rows changes).
   private List<Dictionary<string, object>> UdpEntries()
   {
      // Entries come from the config's "udp" array, and rows rejected by Safe.Hy2Problem are
      // skipped.
      List<Dictionary<string, object>> es = new List<Dictionary<string, object>>();
      object[] raw = baseInfo == null ? null : Json.Arr(baseInfo, "udp");
      if (raw == null) return es;
      List<string> bad = new List<string>();
      for (int i = 0; i < raw.Length; i++)
      {
         string problem = Safe.Hy2Problem(raw[i]);
         if (problem == null) es.Add(Json.Obj(raw[i]));
         else bad.Add("udp[" + i + "] (" + problem + ")");
      }
      string note = String.Join(", ", bad.ToArray());
      // Treating a null note as "" means a first run with no bad rows logs nothing, and a repeated
      // set of bad rows is not logged twice.
      if (note != (udpBadNote ?? ""))
      {
         udpBadNote = note;
         if (note != "") Log.W("входы UDP: пропущены (неверное значение поля): " + note);
      }
      // List.Sort is not stable, so ties are broken by each entry's index in this copy taken
      // before sorting. Weights [1,3,1] give the order 2nd, 1st, 3rd.
      List<Dictionary<string, object>> order = new List<Dictionary<string, object>>(es);
      es.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
      {
         double wa = Weight(a), wb = Weight(b);
         return wa == wb ? order.IndexOf(a).CompareTo(order.IndexOf(b)) : wb.CompareTo(wa);
      });   // stable: equal weights keep the key's order
      return es;
   }

   private static double Weight(object e)
   {
      object v = Json.Get(e, "weight");
      // A missing or unparsable weight counts as 1.
      try { return v == null ? 1 : Convert.ToDouble(v, CultureInfo.InvariantCulture); }
      catch { return 1; }
   }

   // UDP is used when the setting is on, the route is on and not fallen back, the key has
   // UDP entries and the engine is present. The reason for not using it is logged once.
   private bool WantUdp()
   {
      // why stays null only when UDP is used. An empty reason means "off" with nothing to log. Any
      // other text is logged once per change of reason.
      string why = null;
      if (!st.UdpMode) why = "";
      else if (!st.RouteOn || ad.Active || ad.UdpFallback) why = ""; // nothing to say — no log line
      else if (UdpEntries().Count == 0) why = "в настройках с сервера нет входов UDP";
      else if (!File.Exists(Route.SbPath)) why = "нет sing-box.exe";
      if (why != udpSkipWhy)
      {
         if (!String.IsNullOrEmpty(why)) Log.W("режим UDP включён, но не используется: " + why + " — обычный режим");
         udpSkipWhy = why;
      }
      return why == null;
   }

   // bypass lists from the ACL text (sslocal format): domain regexps and CIDRs, for the UDP route
   private void BypassRules(out List<object> regex, out List<object> cidr)
   {
      regex = new List<object>();
      cidr = new List<object>();
      // The ACL text comes from the config itself, or else from the ACL file in the data folder.
      string acl = Json.Str(baseInfo, "acl") ?? Store.ReadOrNull(Path.Combine(Opt.DataDir, AclName(baseInfo)));
      if (acl == null) return;
      bool bypass = false;
      foreach (string l in acl.Split('\n'))
      {
         string t = l.Trim();
         if (t == "" || t.StartsWith("#")) continue;
         // Only lines inside [bypass_list] are used; any other section header ends it.
         if (t.StartsWith("[")) { bypass = (t == "[bypass_list]"); continue; }
         if (!bypass) continue;
         if (Regex.IsMatch(t, @"^[0-9.]+(/\d+)?$") || (t.Contains(":") && Regex.IsMatch(t, @"^[0-9a-fA-F:]+(/\d+)?$")))
            cidr.Add(t.Contains("/") ? t : t + (t.Contains(":") ? "/128" : "/32"));
         else regex.Add(t);
      }
   }

   // The sing-box config for UDP: hysteria2 outbounds for the chosen entry (all entries on
   // "auto"), a urltest over them when there are several, a direct outbound and the bypass
   // ACL rules routed to it.
   private string BuildSbCfg(int port, int extra)
   {
      List<Dictionary<string, object>> us = UdpEntries();
      List<Dictionary<string, object>> sel = new List<Dictionary<string, object>>();
      // A chosen entry selects its matching rows. If none match, or the choice is "auto", all UDP
      // entries are used.
      if (st.Entry != "auto")
         foreach (Dictionary<string, object> e in us) if (Json.Str(e, "node") == st.Entry) sel.Add(e);
      if (sel.Count == 0) sel = us;
      string ip = Route.PhysicalIp();
      List<object> sb = new List<object>();
      List<object> tags = new List<object>();
      List<string> labels = new List<string>();
      foreach (Dictionary<string, object> e in sel)
         labels.Add(Regex.Replace(Json.Str(e, "node") ?? "x", "[^A-Za-z0-9_.-]", "_"));
      List<string> assigned = Route.SbTags(labels);
      Dictionary<string, string> byTag = new Dictionary<string, string>();
      // assigned[i] belongs to sel[i]. The tag-to-node map is kept on route so a tag can be traced
      // back to its node.
      for (int i = 0; i < sel.Count; i++) byTag[assigned[i]] = Json.Str(sel[i], "node") ?? "";
      route.SbTagNodes = byTag;
      for (int i = 0; i < sel.Count; i++)
      {
         Dictionary<string, object> e = sel[i];
         string tag = assigned[i];
         tags.Add(tag);
         sb.Add(new Dictionary<string, object> {
            { "type", "hysteria2" }, { "tag", tag },
            { "server", Json.Str(e, "server") }, { "server_port", (int)Json.Long(e, "port", 0) },
            { "password", Json.Str(e, "password") },
            { "tls", new Dictionary<string, object> {
               { "enabled", true },
               { "server_name", Json.Str(e, "sni") },
               { "certificate", Json.Str(e, "cert").Replace("\r\n", "\n") } } } });
         // Outbounds are bound to the physical address when one is known and Route.BindableServer
         // accepts the server.
         if (ip != null && Route.BindableServer(Json.Str(e, "server")))
            ((Dictionary<string, object>)sb[sb.Count - 1])["inet4_bind_address"] = ip;
      }
      // One entry is used directly. Several go through a urltest group tagged "route", which
      // becomes the final outbound.
      string final = (string)tags[0];
      if (tags.Count > 1)
      {
         sb.Add(new Dictionary<string, object> {
            { "type", "urltest" }, { "tag", "route" }, { "outbounds", tags },
            { "url", "http://detectportal.firefox.com/success.txt" },
            { "interval", "15s" }, { "tolerance", 50 } });
         final = "route";
      }
      { Dictionary<string, object> sd = new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" } };
        if (ip != null) sd["inet4_bind_address"] = ip;
        sb.Add(sd); }
      List<object> rules = new List<object>();
      // Bypass lists go to the direct outbound only when st.Bypass is on.
      if (st.Bypass)
      {
         List<object> rg, cd;
         BypassRules(out rg, out cd);
         if (rg.Count > 0) rules.Add(new Dictionary<string, object> { { "domain_regex", rg }, { "action", "route" }, { "outbound", "direct" } });
         if (cd.Count > 0) rules.Add(new Dictionary<string, object> { { "ip_cidr", cd }, { "action", "route" }, { "outbound", "direct" } });
      }

      return Json.Write(new Dictionary<string, object> {
         { "log", new Dictionary<string, object> { { "level", "info" }, { "timestamp", true } } },
         { "dns", new Dictionary<string, object> { { "servers", new object[] { Route.SbDns(ip) } } } },
         { "inbounds", Route.SbInbounds(port, extra) },
         { "outbounds", sb },
         { "route", new Dictionary<string, object> { { "rules", rules }, { "final", final }, { "default_domain_resolver", "resolver" } } } });
   }

   // baseInfo from sslocal.json of the old build (no key yet) — until the login
   private void ImportV1()
   {
      // Runs only with no config yet and an old sslocal.json present, and needs its "servers"
      // array.
      if (baseInfo != null || !File.Exists(Route.CfgPath)) return;
      try
      {
         object cfg = Json.Parse(File.ReadAllText(Route.CfgPath, Encoding.UTF8));
         if (Json.Arr(cfg, "servers") == null) return;
         // The old config is wrapped with src "v1", and the old ACL is attached when present, then
         // saved as the base. A read error is only logged.
         Dictionary<string, object> b = new Dictionary<string, object> { { "src", "v1" }, { "cfg", cfg } };
         string acl = Store.ReadOrNull(Path.Combine(Opt.DataDir, "dalrotec.acl"));
         if (acl != null) { b["acl"] = acl; b["acl_name"] = "dalrotec.acl"; }
         baseInfo = b;
         Store.SaveBase(b);
         Log.W("подхвачен sslocal.json прежней версии — работаем на нём до входа");
      }
      catch (Exception e) { Log.W("sslocal.json прежней версии не прочитан: " + e.Message); }
   }
}
