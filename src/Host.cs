/*
 * Hosts the local web interface served on a loopback port in one borderless WebView2 window per
 * user. A named mutex picks the first instance; a later one reads the handle saved in window.hwnd,
 * checks it, and sends its URL over WM_COPYDATA, which the running window handles in Arrive. The
 * form rebuilds its frame in WndProc, using a thin top band for resizing. It swaps short strings
 * with the page: min, max, close and drag come in, and max and active state go out. Bounds are
 * saved to window.txt on close and read back in Place.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Host {
  public const int NoWebView = 3;
  /// <summary>
  /// Both ends use the same value: Native.SendText tags the copy-data with it and Native.ReadText
  /// checks it, so WM_COPYDATA from other senders is passed on to the default handler.
  /// </summary>
  public const int Tag = ('M' << 16) | ('F' << 8) | 'T';

  public static int Run(string url, string folder) {
    // Only loopback http addresses with a port are accepted; anything else returns 1.
    if (!url.StartsWith("http://127.0.0.1:")) return 1;
    // If the WebView2 runtime cannot be found, this throws, and the run returns NoWebView (3)
    // before any window is created.
    try { CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
    catch (Exception) { return NoWebView; }
    Native.DpiAware();

    bool mine;
    // The mutex name is per user, and the mutex is held while Application.Run lasts, so a second
    // launch by the same user goes to HandOff.
    using (Mutex only = new Mutex(true, "MCPforTally.Window." + Environment.UserName, out mine)) {
      if (!mine) return HandOff(url, folder);
      Directory.CreateDirectory(folder);
      Application.EnableVisualStyles();
      HostForm form = new HostForm(url, folder);
      Application.Run(form);
      // Failed is set by OnLoad when WebView2 cannot start.
      return form.Failed ? NoWebView : 0;
    }
  }

  static int HandOff(string url, string folder) {
    string file = Path.Combine(folder, "window.hwnd");
    // The loop runs 40 times with a 250 ms pause, so it waits about 10 seconds for the first
    // instance to write its handle. It returns 0 even if the URL was never delivered.
    for (int i = 0; i < 40; i++) {
      IntPtr hwnd = Ours(file);
      if (hwnd != IntPtr.Zero) {
        uint pid;
        Native.GetWindowThreadProcessId(hwnd, out pid);
        // This lets the receiving process take the foreground, which Arrive needs in order to
        // raise the window.
        Native.AllowSetForegroundWindow((int)pid);
        if (Native.SendText(hwnd, Tag, url)) return 0;
      }
      Thread.Sleep(250);
    }
    return 0;
  }

  /// <summary>
  /// The saved number is trusted only if it is still a live window and its owning process has the
  /// same name as this one, because a stale handle may now belong to another program. A missing
  /// file or an exited process also yields IntPtr.Zero.
  /// </summary>
  static IntPtr Ours(string file) {
    try {
      long h;
      if (!long.TryParse(File.ReadAllText(file).Trim(), out h)) return IntPtr.Zero;
      IntPtr hwnd = new IntPtr(h);
      if (!Native.IsWindow(hwnd)) return IntPtr.Zero;
      uint pid;
      Native.GetWindowThreadProcessId(hwnd, out pid);
      using (Process p = Process.GetProcessById((int)pid))
      using (Process me = Process.GetCurrentProcess()) return p.ProcessName == me.ProcessName ? hwnd : IntPtr.Zero;
    } catch (Exception) { return IntPtr.Zero; }
  }
}

class HostForm : Form {
  const int WM_NCCALCSIZE = 0x83, WM_NCHITTEST = 0x84, WM_COPYDATA = 0x4A, WM_DPICHANGED = 0x2E0,
    WM_NCLBUTTONDOWN = 0xA1;
  const int HTCLIENT = 1, HTCAPTION = 2, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;
  static readonly Color Rail = Color.FromArgb(236, 238, 241);

  readonly string url, folder;
  readonly WebView2 web = new WebView2();
  string origin;
  int dpi = 96;
  public bool Failed;
  bool maxSent;

  public HostForm(string url, string folder) {
    this.url = url;
    this.folder = folder;
    origin = new Uri(url).GetLeftPart(UriPartial.Authority);
    Text = "MCP for Tally";
    BackColor = Rail;
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
    StartPosition = FormStartPosition.Manual;
    dpi = Native.SystemDpi();
    web.Dock = DockStyle.Fill;
    web.DefaultBackgroundColor = Rail;
    Controls.Add(web);
    Place();
  }

  string BoundsFile { get { return Path.Combine(folder, "window.txt"); } }
  string HwndFile { get { return Path.Combine(folder, "window.hwnd"); } }

  /// <summary>
  /// Scales 96-dpi pixels. At 144 dpi, Px(4) is 6 and Px(1200) is 1800.
  /// </summary>
  int Px(int v) { return v * dpi / 96; }
  int Band { get { return Px(4); } }
  bool Max { get { return WindowState == FormWindowState.Maximized; } }

  void Place() {
    Rectangle work = Screen.PrimaryScreen.WorkingArea;
    // The default is 1200×820 scaled, capped at 92% of the primary work area, and centred. On a
    // 1920×1040 area at 96 dpi that gives 1200×820 at left 360 and top 110.
    int w = Math.Min(Px(1200), work.Width * 92 / 100), h = Math.Min(Px(820), work.Height * 92 / 100);
    Bounds = new Rectangle(work.Left + (work.Width - w) / 2, work.Top + (work.Height - h) / 2, w, h);
    MinimumSize = new Size(Px(560), Px(420));
    try {
      // The file holds "x y w h m". Any missing or unparsable part leaves the defaults in place.
      string[] p = File.ReadAllText(BoundsFile).Trim().Split(' ');
      Rectangle r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
      bool seen = false;
      foreach (Screen sc in Screen.AllScreens) {
        Rectangle i = Rectangle.Intersect(sc.WorkingArea, r);
        if (i.Width >= 200 && i.Height >= 120) seen = true;
      }
      // Saved bounds are used only if they are at least 400×300 and overlap some screen's work
      // area by at least 200×120, so a window saved on a screen that is now gone does not open
      // off-screen.
      if (seen && r.Width >= 400 && r.Height >= 300) Bounds = r;
      if (p.Length > 4 && p[4] == "1") WindowState = FormWindowState.Maximized;
    } catch (Exception) { }
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    dpi = Native.WindowDpi(Handle, dpi);
    Fit();
    // HandOff in a later instance reads this handle.
    try { File.WriteAllText(HwndFile, Handle.ToInt64().ToString()); } catch (Exception) { }
    Native.FrameChanged(Handle);
  }

  /// <summary>
  /// The top padding leaves a strip of form above the WebView where WM_NCHITTEST can report resize
  /// edges. It is zero when maximized.
  /// </summary>
  void Fit() { Padding = new Padding(0, Max ? 0 : Band, 0, 0); }

  protected override async void OnLoad(EventArgs e) {
    try {
      // The data folder doubles as the WebView2 user data folder. If this or the next call throws,
      // Failed and Close make Run return NoWebView.
      CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, folder, null);
      await web.EnsureCoreWebView2Async(env);
    } catch (Exception) { Failed = true; Close(); return; }

    CoreWebView2 c = web.CoreWebView2;
    CoreWebView2Settings s = c.Settings;
    s.AreDevToolsEnabled = Environment.GetEnvironmentVariable("MFT_DEVTOOLS") == "1";
    s.IsStatusBarEnabled = false;
    s.IsPasswordAutosaveEnabled = false;
    s.IsGeneralAutofillEnabled = false;
    s.IsSwipeNavigationEnabled = false;
    string drag = "script";
    // Older runtimes throw here, and drag stays "script". The value reaches the page as
    // window.mftHost.drag before its own scripts run, so the page can choose between native drag
    // regions and sending "drag" messages.
    try { s.IsNonClientRegionSupportEnabled = true; drag = "native"; } catch (Exception) { }
    c.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a) {
      a.Handled = true; Outside(a.Uri);
    };
    // The handlers are attached before Navigate, so the first navigation is checked too.
    c.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a) {
      if (!Ours(a.Uri)) { a.Cancel = true; Outside(a.Uri); }
    };
    c.WebMessageReceived += OnWebMessage;
    await c.AddScriptToExecuteOnDocumentCreatedAsync("window.mftHost={drag:'" + drag + "'};");
    c.Navigate(url);

    base.OnLoad(e);
    Activate();
  }

  bool Ours(string u) { return u == origin || u.StartsWith(origin + "/") || u.StartsWith("blob:" + origin + "/") || u == "about:blank"; }

  static void Outside(string u) {
    // Only http, https and mailto addresses are opened, in any letter case; null or other schemes
    // are dropped.
    if (u == null || !Regex.IsMatch(u, "^(https?:|mailto:)", RegexOptions.IgnoreCase)) return;
    try { Process.Start(u); } catch (Exception) { }
  }

  void Post(string m) { try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsString(m); } catch (Exception) { } }

  void State() {
    Post(Max ? "max:1" : "max:0");
    Post(ContainsFocus || ActiveForm == this ? "active:1" : "active:0");
  }

  void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs a) {
    if (!Ours(a.Source)) return;
    string m;
    // Messages that are not strings throw here and are ignored.
    try { m = a.TryGetWebMessageAsString(); } catch (Exception) { return; }
    switch (m) {
      case "hello": State(); break;
      case "min": WindowState = FormWindowState.Minimized; break;
      case "max": WindowState = Max ? FormWindowState.Normal : FormWindowState.Maximized; break;
      case "close": Close(); break;
      case "drag":
        Native.ReleaseCapture();
        // Releasing capture and then faking a caption click starts the system move loop, as if the
        // missing title bar had been dragged.
        Native.SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        break;
    }
  }

  protected override void WndProc(ref Message m) {
    switch (m.Msg) {
      case WM_NCCALCSIZE:
        // The default handler is allowed to apply borders, and then the top is put back to its old
        // value, so the caption disappears while the side and bottom borders stay. A maximized
        // window sits past the screen edge, so the left inset is added to the top. For example,
        // with top and left at -8 and the new left at 0, the top becomes 0.
        if (m.WParam != IntPtr.Zero) {
          Native.NCCALCSIZE_PARAMS ps = (Native.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(Native.NCCALCSIZE_PARAMS));
          int top = ps.rgrc0.Top, left = ps.rgrc0.Left;
          base.WndProc(ref m);
          ps = (Native.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(Native.NCCALCSIZE_PARAMS));
          ps.rgrc0.Top = top + (Native.IsZoomed(Handle) ? ps.rgrc0.Left - left : 0);
          Marshal.StructureToPtr(ps, m.LParam, false);
          m.Result = IntPtr.Zero;
          return;
        }
        break;
      case WM_NCHITTEST:
        base.WndProc(ref m);
        if (m.Result.ToInt64() == HTCLIENT && !Native.IsZoomed(Handle)) {
          long p = m.LParam.ToInt64();
          // The coordinates are signed 16-bit screen values; casting to short keeps negative
          // positions on monitors left of or above the primary one.
          Point pt = PointToClient(new Point((short)(p & 0xFFFF), (short)((p >> 16) & 0xFFFF)));
          if (pt.Y < Band) {
            int e = Px(16);
            // Inside the band, the Px(16) nearest to either side give diagonal resizing, and the
            // rest gives the top edge.
            m.Result = new IntPtr(pt.X < e ? HTTOPLEFT : (pt.X >= ClientSize.Width - e ? HTTOPRIGHT : HTTOP));
          }
        }
        return;
      case WM_COPYDATA:
        string next = Native.ReadText(m.LParam, Host.Tag);
        // Returning 1 marks the text as accepted; any other copy-data goes to the default handler.
        if (next != null) { Arrive(next); m.Result = new IntPtr(1); return; }
        break;
      case WM_DPICHANGED:
        // The high word of wParam is the new DPI. lParam points to the suggested rectangle, which
        // is applied with SWP_NOZORDER | SWP_NOACTIVATE (0x14).
        dpi = (int)((m.WParam.ToInt64() >> 16) & 0xFFFF);
        Native.RECT s = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
        Native.SetWindowPos(Handle, IntPtr.Zero, s.Left, s.Top, s.Right - s.Left, s.Bottom - s.Top, 0x14);
        Fit();
        m.Result = IntPtr.Zero;
        return;
    }
    base.WndProc(ref m);
  }

  protected override void OnSizeChanged(EventArgs e) {
    base.OnSizeChanged(e);
    Fit();
    // maxSent stops repeated size changes from posting the same state again.
    if (Max != maxSent) { maxSent = Max; Post(Max ? "max:1" : "max:0"); }
  }

  protected override void OnActivated(EventArgs e) { base.OnActivated(e); Post("active:1"); }
  protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); Post("active:0"); }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    base.OnFormClosing(e);
    try {
      // RestoreBounds keeps the normal size of a maximized window, and the flag written after it
      // brings back the maximized state.
      Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      File.WriteAllText(BoundsFile, r.X + " " + r.Y + " " + r.Width + " " + r.Height + " " + (Max ? "1" : "0"));
    } catch (Exception) { }
    // Deleting the handle file stops later launches from handing off to a closed window.
    try { File.Delete(HwndFile); } catch (Exception) { }
  }

  void Arrive(string next) {
    // 9 is SW_RESTORE.
    if (WindowState == FormWindowState.Minimized) Native.ShowWindow(Handle, 9);
    Activate();
    Native.SetForegroundWindow(Handle);
    Uri u;
    if (web.CoreWebView2 == null || !next.StartsWith("http://127.0.0.1:")
        || !Uri.TryCreate(next, UriKind.Absolute, out u)) return;
    string o = u.GetLeftPart(UriPartial.Authority);
    // The origin must be updated before Navigate, or NavigationStarting would cancel the new
    // address and send it to the browser.
    if (o != origin) { origin = o; web.CoreWebView2.Navigate(next); return; }
    // Only fragments of 1–20 lowercase letters or hyphens, such as "#update", are applied. They
    // contain no quotes, so they cannot break the script string.
    if (Regex.IsMatch(u.Fragment, "^#[a-z-]{1,20}$"))
      web.CoreWebView2.ExecuteScriptAsync("location.hash='" + u.Fragment + "'");
  }
}
