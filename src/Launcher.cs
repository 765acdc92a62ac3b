/*
 * Entry point with three modes. "--tray <port>" runs the notification-area icon, and "--window
 * <url> <folder>" runs Host. Any other call starts the bundled runtime\node.exe on
 * app\mcpfortally.js with every argument passed on, then exits. The tray polls the local server
 * every 2 seconds and exits after three failed polls in a row; its menu posts to the server to
 * open the window or to quit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Launcher {
  [STAThread]
  static int Main(string[] args) {
    int tray;
    if (args.Length >= 2 && args[0] == "--tray" && int.TryParse(args[1], out tray)) return Tray(tray);

    if (args.Length >= 3 && args[0] == "--window") {
      // Any exception escaping Host is reported as exit code NoWebView.
      try { return Host.Run(args[1], args[2]); } catch (Exception) { return Host.NoWebView; }
    }

    // -1 (ASFW_ANY) lets any process take the foreground, so the started server and the window it
    // opens can come to the front.
    Native.AllowSetForegroundWindow(-1);
    string root = AppDomain.CurrentDomain.BaseDirectory;
    string node = Path.Combine(root, "runtime", "node.exe");
    string server = Path.Combine(root, "app", "mcpfortally.js");
    if (!File.Exists(node) || !File.Exists(server)) {
      MessageBox.Show("MCP for Tally is damaged: files are missing. Please install it again from setup.example.",
        "MCP for Tally", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
    StringBuilder a = new StringBuilder();
    a.Append(Quote(server));
    foreach (string x in args) { a.Append(' '); a.Append(Quote(x)); }
    ProcessStartInfo si = new ProcessStartInfo(node, a.ToString());
    si.UseShellExecute = false;
    si.CreateNoWindow = true;
    si.WorkingDirectory = root;
    try { Process.Start(si); return 0; }
    catch (Exception e) {
      MessageBox.Show("MCP for Tally could not start: " + e.Message, "MCP for Tally",
        MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static int Tray(int port) {
    bool sole;
    using (Mutex mutex = new Mutex(true, "MCPforTally.Tray." + Environment.UserName, out sole)) {
      // A tray is already running for this user, so this one exits quietly.
      if (!sole) return 0;
      Application.EnableVisualStyles();
      NotifyIcon icon = new NotifyIcon();
      icon.Text = "MCP for Tally";
      icon.Visible = true;
      try { icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
      catch { icon.Icon = SystemIcons.Application; }
      ContextMenuStrip menu = new ContextMenuStrip();
      ToolStripItem open = menu.Items.Add("Open MCP for Tally", null, delegate { Show(port, "{}"); });
      open.Font = new Font(open.Font, FontStyle.Bold);
      // The "#update" hash fits the fragment pattern Arrive accepts.
      menu.Items.Add("Check for updates", null, delegate { Show(port, "{\"hash\":\"#update\"}"); });
      menu.Items.Add(new ToolStripSeparator());
      // The app exits whether or not the quit request succeeds.
      menu.Items.Add("Quit MCP for Tally", null, delegate { Call(port, "POST", "/api/quit", "{}"); icon.Visible = false; Application.Exit(); });
      icon.ContextMenuStrip = menu;
      icon.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Show(port, "{}"); };

      int misses = 0;
      System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
      timer.Interval = 2000;
      timer.Tick += delegate {
        string json = Call(port, "GET", "/api/tray", null);
        // Any reply resets the count, so three misses in a row, about 6 seconds without the
        // server, close the tray.
        if (json == null) { if (++misses >= 3) { timer.Stop(); icon.Visible = false; Application.Exit(); } return; }
        misses = 0;
        const string key = "\"notice\":\"";
        int k = json.IndexOf(key);
        if (k >= 0) {
          // The notice runs up to the next double quote and is taken as is. An empty notice shows
          // no balloon.
          int end = json.IndexOf('"', k + key.Length);
          if (end > k + key.Length)
            icon.ShowBalloonTip(6000, "MCP for Tally", json.Substring(k + key.Length, end - k - key.Length), ToolTipIcon.Info);
        }
      };
      timer.Start();
      // With no form, the message loop runs until one of the Application.Exit calls above.
      Application.Run();
      icon.Visible = false;
      icon.Dispose();
    }
    return 0;
  }

  static void Show(int port, string body) {
    Native.AllowSetForegroundWindow(-1);
    Call(port, "POST", "/api/window/open", body);
  }

  static string Call(int port, string method, string path, string body) {
    try {
      var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
      r.Method = method;
      r.Timeout = 1500;
      // With no proxy, loopback requests go straight to the local server.
      r.Proxy = null;
      if (body != null) {
        r.ContentType = "application/json";
        r.Headers["Origin"] = "http://127.0.0.1:" + port;
        byte[] b = Encoding.UTF8.GetBytes(body);
        r.ContentLength = b.Length;
        using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
      }
      // Any failure returns null, including timeouts and error statuses (GetResponse throws
      // WebException for those), and the tray counts a null as a miss.
      using (var resp = r.GetResponse())
      using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        return sr.ReadToEnd();
    } catch { return null; }
  }

  /// <summary>
  /// Follows the Windows argument-quoting rules. Plain non-empty text is returned unchanged.
  /// Otherwise backslashes before a quote are doubled and the quote is escaped, and trailing
  /// backslashes are doubled before the closing quote. For example, a"b becomes "a\"b" and "my
  /// dir\" becomes "my dir\\". An empty string becomes "".
  /// </summary>
  static string Quote(string s) {
    if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return s;
    StringBuilder q = new StringBuilder("\"");
    int slashes = 0;
    foreach (char c in s) {
      if (c == '\\') { slashes++; continue; }
      if (c == '"') { q.Append('\\', slashes * 2 + 1); q.Append('"'); }
      else { q.Append('\\', slashes); q.Append(c); }
      slashes = 0;
    }
    q.Append('\\', slashes * 2);
    q.Append('"');
    return q.ToString();
  }
}
