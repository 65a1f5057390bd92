/*
 * Implements a borderless, topmost search popup that a global hotkey toggles while the host
 * application is in front. Typing filters effects through Matcher, and Enter sends an APPLY
 * request through Program.Send; the RESULT reply comes back in OnHostMessage. A 150 ms timer
 * re-reads Store state and arms or disarms the hotkey depending on the foreground process.
 * Relayout recomputes the height from the result count and the status line, ApplyShape clips the
 * form and list to rounded regions, and SyncFrame keeps a FrameOverlay matched to the form's
 * bounds. The pending flag links Apply, the timeout timer, OnHostMessage and Deactivate, so the
 * popup stays open while a request is outstanding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FXSearch
{
  internal class Popup : Form
  {
    const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// Identifier passed to RegisterHotKey and checked in WndProc, so only this registration
    /// toggles the popup.
    /// </summary>
    const int HOTKEY_ID = 0xF1;

    /// <summary>
    /// DPI scale factor, screen DPI over 96; at 144 DPI it is 1.5, so W becomes 720 pixels.
    /// </summary>
    readonly float S;
    readonly float Rad;
    /// <summary>
    /// Border pen width; Fw is its ceiling, used as the integer inset that keeps the list clear of
    /// the border (2.5 at scale 1 gives Fw 3).
    /// </summary>
    readonly float Stroke;

    readonly int W;
    readonly int BarH;
    readonly int RowH;
    /// <summary>
    /// Cap on rows counted in the popup height; also the PageUp/PageDown step and the row count
    /// reserved when clamping the window on screen.
    /// </summary>
    readonly int MaxRows;
    readonly int Pad;
    readonly int Fw;
    readonly FrameOverlay frame;

    readonly TextBox box;
    readonly ResultList list;
    readonly Font uiFont;
    readonly Font smallFont;
    readonly Font badgeFont;
    readonly Font boldFont;

    readonly Timer fgTimer;
    readonly Timer statusTimer;
    readonly Timer timeoutTimer;

    /// <summary>
    /// Parallel arrays: filters[i] is the code passed to Matcher and filterNames[i] the chip label;
    /// index 0 is the default, and Tab cycles filterIdx through both.
    /// </summary>
    readonly string[] filters = { "all", "fav", "V", "A", "T" };
    readonly string[] filterNames = { "All", "Favorites", "Video", "Audio", "Transitions" };
    int filterIdx = 0;

    bool hotkeyOn = false;

    /// <summary>
    /// True while an APPLY request awaits a RESULT; it blocks further Apply calls and keeps
    /// Deactivate from hiding the popup.
    /// </summary>
    bool pending = false;
    bool pendingKeepOpen = false;
    /// <summary>
    /// Foreground window captured when the popup opens, handed focus back by HidePopup(true).
    /// </summary>
    IntPtr prevWindow = IntPtr.Zero;
    string status = "";
    Color statusColor;
    Row pendingRow = null;

    /// <summary>
    /// Hotkey string last registered, compared with Store.Hotkey to detect a changed setting.
    /// </summary>
    string hotkeyText = null;

    /// <summary>
    /// Caches process names by id so the 150 ms poll does not query the process each tick; a failed
    /// lookup is cached as an empty name.
    /// </summary>
    readonly Dictionary<int, string> procNames = new Dictionary<int, string>();

    public Popup()
    {
      // The scale is read first because every dimension below multiplies by S.
      using (Graphics g = CreateGraphics()) S = g.DpiX / 96f;

      W = (int)(480 * S);
      BarH = (int)(46 * S);
      RowH = (int)(28 * S);
      MaxRows = 10;
      Pad = (int)(4 * S);
      Stroke = 2.5f * S;
      Fw = (int)Math.Ceiling(Stroke);
      Rad = 8f * S;
      frame = new FrameOverlay();
      // The overlay is resynced on visibility, position and size changes so it tracks the form.
      VisibleChanged += (s, e) => SyncFrame();
      LocationChanged += (s, e) => SyncFrame();
      SizeChanged += (s, e) => SyncFrame();

      string ff = Theme.FontFamily();
      uiFont = new Font(ff, 14f, FontStyle.Regular, GraphicsUnit.Pixel);
      boldFont = new Font(ff, 13 * S, FontStyle.Bold, GraphicsUnit.Pixel);
      smallFont = new Font(ff, 11 * S, FontStyle.Regular, GraphicsUnit.Pixel);
      badgeFont = new Font(ff, 10 * S, FontStyle.Bold, GraphicsUnit.Pixel);

      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      TopMost = true;
      StartPosition = FormStartPosition.Manual;
      BackColor = Theme.Bg;
      KeyPreview = true;
      DoubleBuffered = true;
      Text = "FX Search";
      Size = new Size(W, BarH);

      box = new TextBox
      {
        BorderStyle = BorderStyle.None,
        BackColor = Theme.Bar,
        ForeColor = Theme.Strong,
        Font = new Font(ff, 17 * S, FontStyle.Regular, GraphicsUnit.Pixel),
        Location = new Point((int)(40 * S), (int)(13 * S)),
        Width = W - (int)(40 * S) - (int)(140 * S)
      };
      // Centers the text box vertically in the bar from its preferred height, replacing the Top
      // set in the initializer.
      box.Top = (BarH - box.PreferredHeight) / 2;
      box.TextChanged += (s, e) => Refilter();
      box.KeyDown += OnBoxKey;
      Controls.Add(box);
      // Sent once the native handle exists, since the call needs box.Handle.
      box.HandleCreated += (s, e) => Native.SendMessage(box.Handle, 0x1501, (IntPtr)1, "Search effects");

      list = new ResultList(this);
      // The list starts at zero height below the bar, inset by Fw on each side so the border
      // stroke stays visible; Relayout sets its height.
      list.Location = new Point(Fw, BarH);
      list.Size = new Size(W - 2 * Fw, 0);
      Controls.Add(list);

      fgTimer = new Timer();
      fgTimer.Interval = 150;
      fgTimer.Tick += (s, e) => UpdateHotkey();
      fgTimer.Start();

      statusTimer = new Timer();
      statusTimer.Interval = 3500;
      // Clears a transient status after 3.5 s; SetStatus starts this only for non-error,
      // non-sticky messages.
      statusTimer.Tick += (s, e) => { statusTimer.Stop(); status = ""; Relayout(); };

      timeoutTimer = new Timer();
      timeoutTimer.Interval = 5000;
      // Fires 5 s after Apply; if no RESULT has cleared pending by then, the failure is shown as
      // an error status.
      timeoutTimer.Tick += (s, e) =>
      {
        timeoutTimer.Stop();
        if (!pending) return;
        pending = false;
        SetStatus("No response from Premiere - open Window > Extensions > FX Search once", Theme.Err);
      };

      // Losing focus hides the popup without restoring focus, unless a request is pending.
      Deactivate += (s, e) => { if (Visible && !pending) HidePopup(false); };

      Store.LoadState();
      Store.LoadEffects(true);
    }

    public Font BadgeFont { get { return badgeFont; } }
    public Font RowFont { get { return new Font(uiFont.FontFamily, 13 * S, GraphicsUnit.Pixel); } }
    public Font BoldFont { get { return boldFont; } }
    public float UiScale { get { return S; } }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
        return cp;
      }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);
      // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_DONOTROUND
      try { int corner = 1; Native.DwmSetWindowAttribute(Handle, 33, ref corner, 4); } catch { }
      // DWMWA_BORDER_COLOR = DWMWA_COLOR_NONE
      try { int color = -2; Native.DwmSetWindowAttribute(Handle, 34, ref color, 4); } catch { }
      // ApplyShape returns early until the handle exists, so the first region is set here.
      ApplyShape();
    }

    /// <summary>
    /// Returns true while the popup is visible, so the hotkey can close it, and in test mode or
    /// when FXSEARCH_ANYAPP is 1. Otherwise it requires the foreground process name to start with
    /// the host prefix or equal the second name checked, both compared case-insensitively.
    /// </summary>
    bool PremiereInFront()
    {
      if (Visible) return true;
      IntPtr fg = Native.GetForegroundWindow();
      if (fg == IntPtr.Zero) return false;
      if (Program.TestMode || Environment.GetEnvironmentVariable("FXSEARCH_ANYAPP") == "1") return true;
      uint pid;
      Native.GetWindowThreadProcessId(fg, out pid);
      string name;
      if (!procNames.TryGetValue((int)pid, out name))
      {
        try { name = Process.GetProcessById((int)pid).ProcessName; }
        catch { name = ""; }
        procNames[(int)pid] = name;
      }
      return name.StartsWith("Adobe Premiere Pro", StringComparison.OrdinalIgnoreCase)
        || name.Equals("CEPHtmlEngine", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A changed hotkey string unregisters the old binding first, so when the host is in front the
    /// new one is registered on the same tick.
    /// </summary>
    void UpdateHotkey()
    {
      Store.LoadState();
      if (hotkeyText != Store.Hotkey && hotkeyOn)
      {
        Native.UnregisterHotKey(Handle, HOTKEY_ID);
        hotkeyOn = false;
      }

      bool shouldArm = PremiereInFront();
      if (shouldArm && !hotkeyOn)
      {
        uint mods, vk;
        ParseHotkey(Store.Hotkey, out mods, out vk);
        // MOD_NOREPEAT stops a held key from retoggling; if registration fails, hotkeyOn stays
        // false and the next tick tries again.
        hotkeyOn = Native.RegisterHotKey(Handle, HOTKEY_ID, mods | Native.MOD_NOREPEAT, vk);
        hotkeyText = Store.Hotkey;
      }
      else if (!shouldArm && hotkeyOn)
      {
        Native.UnregisterHotKey(Handle, HOTKEY_ID);
        hotkeyOn = false;
      }
    }

    /// <summary>
    /// Splits on '+', ORs in modifier words case-insensitively, and takes the last other token that
    /// parses as a Keys name; with none, the key stays Space. "Ctrl+Shift+F" gives
    /// MOD_CONTROL|MOD_SHIFT with Keys.F, while "Ctrl+Foo" gives Ctrl+Space.
    /// </summary>
    static void ParseHotkey(string text, out uint mods, out uint vk)
    {
      mods = 0;
      vk = (uint)Keys.Space;
      foreach (string part in text.Split('+'))
      {
        string p = part.Trim().ToLowerInvariant();
        if (p == "ctrl" || p == "control") mods |= Native.MOD_CONTROL;
        else if (p == "alt") mods |= Native.MOD_ALT;
        else if (p == "shift") mods |= Native.MOD_SHIFT;
        else if (p == "win") mods |= Native.MOD_WIN;
        else if (p.Length > 0)
        {
          Keys k;
          if (Enum.TryParse(part.Trim(), true, out k)) vk = (uint)k;
        }
      }
    }

    protected override void WndProc(ref Message m)
    {
      // Only this popup's hotkey id toggles visibility; every other message goes to the base
      // handler.
      if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID)
      {
        if (Visible) HidePopup(true); else ShowAtCursor();
        return;
      }
      base.WndProc(ref m);
    }

    public void ShowAtCursor()
    {
      // Captured before Show, while the previous window is still in front.
      prevWindow = Native.GetForegroundWindow();

      Store.LoadEffects(false);
      Store.LoadState();
      box.Text = "";
      filterIdx = 0;
      status = "";
      pending = false;
      list.SetRows(new List<Row>());
      Relayout();

      Point c = Cursor.Position;
      Rectangle wa = Screen.FromPoint(c).WorkingArea;
      // The clamp uses the tallest the popup can grow (bar, MaxRows rows, padding, a status line
      // and the inset), so a full list stays inside the work area even though the form starts at
      // bar height.
      int h = BarH + MaxRows * RowH + Pad * 2 + (int)(30 * S) + Fw;
      // Centers the bar on the cursor, then clamps to the monitor's working area; at scale 1 with
      // the cursor 100 px from the left edge, x = 100 - 240 is raised to wa.Left.
      int x = c.X - W / 2;
      int y = c.Y - BarH / 2;
      x = Math.Max(wa.Left, Math.Min(x, wa.Right - W));
      y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - h));
      Location = new Point(x, y);

      Show();
      Native.SetForegroundWindow(Handle);
      Activate();
      box.Focus();

      // An empty effect list sends REFRESH; the RELOAD reply reloads effects and clears the
      // Loading status.
      if (Store.Effects.Count == 0)
      {
        SetStatus("Loading effects...", Theme.Muted);
        Program.Send("REFRESH");
      }

      // Test-mode demo that types FXSEARCH_DEMOTYPE one character per 90 ms tick. For "blur", step
      // cycles 1 to 7 and then 0: steps 4 to 7 show the full word and step 0 shows it empty before
      // the cycle repeats.
      string demo = Program.TestMode ? Environment.GetEnvironmentVariable("FXSEARCH_DEMOTYPE") : null;
      if (!string.IsNullOrEmpty(demo))
      {
        int step = 0;
        Timer t = new Timer();
        t.Interval = 90;
        t.Tick += (s, e) =>
        {
          step = (step + 1) % (demo.Length + 4);
          box.Text = demo.Substring(0, Math.Min(step, demo.Length));
        };
        t.Start();
      }
    }

    /// <summary>
    /// Set only by Snapshot; it makes Show skip activation and stops SyncFrame from showing the
    /// overlay.
    /// </summary>
    bool snapshotting = false;

    protected override bool ShowWithoutActivation { get { return snapshotting; } }

    /// <summary>
    /// Renders the popup off-screen with the query and draws it into a bitmap clipped to the
    /// rounded region. It then saves the file and ends the process; FXSEARCH_SNAPSTATUS optionally
    /// adds an error-coloured status first.
    /// </summary>
    public void Snapshot(string file, string query)
    {
      snapshotting = true;
      Location = new Point(-10000, -10000);
      Show();
      box.Text = query;
      Refilter();

      string ss = Environment.GetEnvironmentVariable("FXSEARCH_SNAPSTATUS");
      if (!string.IsNullOrEmpty(ss)) SetStatus(ss, Theme.Err);

      // Lets queued layout and paint messages run before DrawToBitmap captures the form.
      Application.DoEvents();
      using (Bitmap raw = new Bitmap(Width, Height))
      using (Bitmap img = new Bitmap(Width, Height))
      {
        DrawToBitmap(raw, new Rectangle(0, 0, Width, Height));
        using (Graphics g = Graphics.FromImage(img))
        {
          if (shapeRegion != null) g.Clip = shapeRegion;
          g.DrawImage(raw, 0, 0);
        }
        img.Save(file);
      }
      Environment.Exit(0);
    }

    /// <summary>
    /// Clearing pending and stopping the timeout makes a late RESULT get ignored by OnHostMessage.
    /// </summary>
    public void HidePopup(bool restoreFocus)
    {
      pending = false;
      timeoutTimer.Stop();
      Hide();
      if (restoreFocus && prevWindow != IntPtr.Zero)
      {
        Native.SetForegroundWindow(prevWindow);
      }
    }

    void Refilter()
    {
      // An empty query shows nothing, except under the Favorites filter, which lists matches even
      // with no text.
      if (box.Text.Trim().Length == 0 && filters[filterIdx] != "fav")
        list.SetRows(new List<Row>());
      else
        list.SetRows(Matcher.Search(box.Text, filters[filterIdx]));

      // Editing dismisses an error status unless a request is still pending.
      if (!pending && status != "" && statusColor == Theme.Err) status = "";
      Relayout();
    }

    /// <summary>
    /// Height is bar plus results plus status, plus Fw when anything is below the bar. At scale 1,
    /// 3 results give 3*28 + 8 = 92 with no status, so 46 + 92 + 3 = 141; typed text with no
    /// results reserves one row (36) for the empty message.
    /// </summary>
    void Relayout()
    {
      int shown = Math.Min(list.Count, MaxRows);
      int resultsH = list.Count == 0
        ? (box.Text.Trim().Length > 0 ? RowH + Pad * 2 : 0)
        : shown * RowH + Pad * 2;
      int bodyH = resultsH + StatusH;
      int totalH = BarH + bodyH + (bodyH > 0 ? Fw : 0);

      // The first call shapes the window for the target height before resizing. The second runs
      // after list.Height changes and reshapes the list, because the window region is skipped when
      // its size is unchanged.
      ApplyShape(Width, totalH);
      SuspendLayout();
      list.Height = resultsH;
      Height = totalH;
      ResumeLayout(false);
      ApplyShape();
      Invalidate(true);
    }

    /// <summary>
    /// Handled keys are marked suppressed so the text box does not also act on them.
    /// </summary>
    void OnBoxKey(object sender, KeyEventArgs e)
    {
      switch (e.KeyCode)
      {
        case Keys.Down:
          // Down on an empty query fills the list with Matcher.Quick for the current filter
          // instead of moving the selection.
          if (list.Count == 0 && box.Text.Trim().Length == 0)
          {
            list.SetRows(Matcher.Quick(filters[filterIdx]));
            Relayout();
          }
          else list.MoveSel(1);
          e.Handled = e.SuppressKeyPress = true;
          break;
        case Keys.Up:
          list.MoveSel(-1); e.Handled = e.SuppressKeyPress = true; break;
        case Keys.PageDown:
          list.MoveSel(MaxRows); e.Handled = e.SuppressKeyPress = true; break;
        case Keys.PageUp:
          list.MoveSel(-MaxRows); e.Handled = e.SuppressKeyPress = true; break;
        case Keys.Return:
          // Shift+Enter passes keepOpen, so a successful apply leaves the popup visible.
          Apply(list.Selected, e.Shift); e.SuppressKeyPress = true; e.Handled = true; break;
        case Keys.Escape:
          // Escape clears typed text first, and only hides the popup and restores focus when the
          // box is already empty.
          if (box.Text.Length > 0) box.Text = ""; else HidePopup(true);
          e.SuppressKeyPress = true; e.Handled = true; break;
        case Keys.Back:
          if (e.Control) { box.Text = ""; e.Handled = e.SuppressKeyPress = true; }
          break;
        case Keys.D:
          if (e.Control && list.Selected != null)
          {
            Store.ToggleFav(list.Selected.E.Key);
            list.Invalidate();
            e.Handled = e.SuppressKeyPress = true;
          }
          break;
        case Keys.Right:
          break;
      }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      // Tab is caught here before it can move focus; adding filters.Length keeps the index
      // non-negative, so Shift+Tab from 0 wraps to 4.
      if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift))
      {
        int dir = keyData == Keys.Tab ? 1 : -1;
        filterIdx = (filterIdx + dir + filters.Length) % filters.Length;
        Refilter();
        return true;
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// In test mode the call answers itself with a RESULT line. Otherwise it marks pending, shows a
    /// sticky status, starts the 5 s timeout and sends APPLY with the type and name, tab-separated.
    /// </summary>
    public void Apply(Row r, bool keepOpen)
    {
      if (r == null || pending) return;
      pendingRow = r;
      pendingKeepOpen = keepOpen;
      if (Program.TestMode)
      {
        OnHostMessage("RESULT\tok\t" + r.E.Name + " applied to 1 clip");
        return;
      }
      pending = true;
      SetStatus("Applying...", Theme.Muted, true);
      timeoutTimer.Start();
      Program.Send("APPLY\t" + r.E.Type + "\t" + r.E.Name);
    }

    /// <summary>
    /// RELOAD reloads effects and refreshes a visible popup. A RESULT arriving with nothing
    /// pending, such as after the timeout or a hide, is dropped except in test mode.
    /// </summary>
    public void OnHostMessage(string line)
    {
      string[] parts = line.Split('\t');
      if (parts[0] == "RELOAD")
      {
        Store.LoadEffects(true);
        if (Visible)
        {
          Refilter();
          if (status.StartsWith("Loading")) SetStatus("", Theme.Muted);
        }
        return;
      }
      if (parts[0] == "RESULT" && parts.Length >= 3)
      {
        bool wasPending = pending || Program.TestMode;
        pending = false;
        timeoutTimer.Stop();
        if (!wasPending) return;
        if (parts[1] == "ok")
        {
          // Only a successful apply is pushed to recents; closing after apply is skipped when
          // Shift kept the popup open.
          if (pendingRow != null) Store.PushRecent(pendingRow.E.Key);
          if (Store.CloseAfterApply && !pendingKeepOpen) { HidePopup(true); return; }
          SetStatus("✓ " + parts[2], Theme.Ok);
          // Selecting the query lets the next keystroke replace it.
          box.SelectAll();
        }
        else
        {
          SetStatus(parts[2], Theme.Err);
        }
      }
    }

    /// <summary>
    /// Errors and sticky messages stay until replaced; other non-empty messages clear after 3.5 s.
    /// </summary>
    void SetStatus(string text, Color c, bool sticky = false)
    {
      status = text;
      statusColor = c;
      statusTimer.Stop();
      if (!sticky && text != "" && c != Theme.Err) statusTimer.Start();
      Relayout();
    }

    int StatusH { get { return status != "" ? (int)(30 * S) : 0; } }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;

      using (SolidBrush b = new SolidBrush(Theme.Bar)) g.FillRectangle(b, 0, 0, Width, BarH);

      // Magnifier icon: a circle near the bar's left edge, with a handle starting on its
      // lower-right rim at 45 degrees.
      float sx = 20 * S;
      float cy = BarH / 2f - 1 * S;
      float rr = 5.8f * S;
      using (Pen pen = new Pen(Theme.Hit, 1.6f * S))
      {
        g.DrawEllipse(pen, sx - rr, cy - rr, rr * 2, rr * 2);
        pen.StartCap = pen.EndCap = LineCap.Round;
        pen.Width = 2f * S;
        g.DrawLine(pen, sx + rr * 0.72f, cy + rr * 0.72f, sx + rr * 1.45f, cy + rr * 1.45f);
      }

      if (status != "")
      {
        int splitY = BarH + list.Height;
        if (list.Height > 0) using (Pen pen = new Pen(Theme.Divider)) g.DrawLine(pen, Fw, splitY, Width - Fw, splitY);
        Rectangle sr = new Rectangle((int)(14 * S), splitY, Width - (int)(28 * S), StatusH);
        TextRenderer.DrawText(g, status, smallFont, sr, statusColor,
          TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
      }

      string label = filterNames[filterIdx];
      Size ts = TextRenderer.MeasureText(label, smallFont);
      // The chip's right edge sits 12 px (scaled) from the form edge, with 6 px around the label,
      // 20 px tall and centered on the bar; it is filled when a filter other than All is active
      // and outlined otherwise.
      RectangleF chip = new RectangleF(Width - 12 * S - ts.Width - 12 * S, BarH / 2f - 10 * S, ts.Width + 12 * S, 20 * S);
      bool active = filterIdx != 0;
      using (GraphicsPath p = Theme.Round(chip, 10 * S))
      {
        if (active) using (SolidBrush b = new SolidBrush(Theme.Blue)) g.FillPath(b, p);
        else using (Pen pen = new Pen(Theme.Border, 1f)) g.DrawPath(pen, p);
      }
      TextRenderer.DrawText(g, label, smallFont,
        Rectangle.Round(chip), active ? Theme.Strong : Theme.Muted,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      string tab = "Tab";
      Size tabSize = TextRenderer.MeasureText(tab, smallFont);
      TextRenderer.DrawText(g, tab, smallFont,
        new Point((int)(chip.X - tabSize.Width - 2 * S),
                  (int)(BarH / 2f - tabSize.Height / 2f)),
        Color.FromArgb(0x5E, 0x5E, 0x5E));

      // The divider is drawn only when the popup is taller than the bar.
      if (Height > BarH) using (Pen pen = new Pen(Theme.Divider)) g.DrawLine(pen, 0, BarH, Width, BarH);

      // Insetting by half the stroke keeps the whole pen width inside the window region.
      using (Pen pen = new Pen(Theme.Blue, Stroke))
      using (GraphicsPath path = Theme.Round(new RectangleF(Stroke / 2, Stroke / 2, Width - Stroke, Height - Stroke), Rad - Stroke / 2))
        g.DrawPath(pen, path);
    }

    /// <summary>
    /// Keeps the overlay owned by the popup and topmost, shows it at the popup's bounds, and
    /// re-renders only when the bounds differ from the last rendered ones. Exceptions are ignored.
    /// </summary>
    void SyncFrame()
    {
      if (frame == null || snapshotting) return;
      try
      {
        if (!Visible) { frame.Hide(); return; }
        if (frame.Owner != this) { frame.Owner = this; frame.TopMost = true; }
        if (!frame.Visible)
        {
          frame.Bounds = Bounds;
          frame.Show();
        }
        if (Bounds != frameBounds)
        {
          frame.Render(Bounds, Rad, Stroke, Theme.Blue);
          frameBounds = Bounds;
        }
      }
      catch { }
    }

    Rectangle frameBounds;

    Size shapeSize;
    Size listShapeSize;
    Region shapeRegion;

    void ApplyShape()
    {
      ApplyShape(Width, Height);
    }

    /// <summary>
    /// Cached sizes mean regions are rebuilt only on a size change. The window gets a rounded
    /// rectangle inset 1 px; the list gets a flat top and arcs of radius Rad - Fw (at least 1) at
    /// its bottom corners, fitting inside the border curve.
    /// </summary>
    void ApplyShape(int w, int h)
    {
      if (Rad <= 0 || w <= 0 || h <= 0 || !IsHandleCreated) return;
      try
      {
        if (shapeSize != new Size(w, h))
        {
          shapeSize = new Size(w, h);
          using (GraphicsPath path = Theme.Round(new RectangleF(1, 1, w - 2, h - 2), Rad - 1))
          {
            shapeRegion = new Region(path);
            // No redraw is requested here; Relayout and OnResize invalidate afterwards.
            using (Graphics g = CreateGraphics()) Native.SetWindowRgn(Handle, shapeRegion.GetHrgn(g), false);
          }
        }
        if (list != null && list.IsHandleCreated && list.Width > 0 && list.Height > 0 && listShapeSize != list.Size)
        {
          listShapeSize = list.Size;
          float bottomRad = Math.Max(1, Rad - Fw);
          float d = bottomRad * 2;
          float lw = list.Width;
          float lh = list.Height;
          using (GraphicsPath p = new GraphicsPath())
          {
            p.AddLine(0, 0, lw, 0);
            p.AddArc(lw - d, lh - d, d, d, 0, 90);
            p.AddArc(0, lh - d, d, d, 90, 90);
            p.CloseFigure();
            using (Region r = new Region(p))
            using (Graphics g = list.CreateGraphics()) Native.SetWindowRgn(list.Handle, r.GetHrgn(g), false);
          }
        }
      }
      catch { }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      // Only left presses within the bar height take this path, and mouse capture is released
      // first.
      if (e.Button == MouseButtons.Left && e.Y < BarH)
      {
        Native.ReleaseCapture();
        Native.SendMessage(Handle, 0x00A1, (IntPtr)2, IntPtr.Zero);
      }
      base.OnMouseDown(e);
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
      ApplyShape();
      Invalidate();
    }

    /// <summary>
    /// Text exists only when a query was typed, matching the row Relayout reserves for the
    /// no-results case.
    /// </summary>
    public string EmptyText { get { return box.Text.Trim().Length > 0 ? "No matching effects" : ""; } }

    public void FocusBox() { box.Focus(); }
  }
}
