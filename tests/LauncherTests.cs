/*
 * Tests the launcher end to end in two ways. Some start Launcher.exe under Mono as a child process
 * and check its exit code and side effects: arguments reaching a node script, tray polling of a
 * local HTTP service, and refusal of a non-loopback address. Others run Host.Run in-process on an
 * STA thread and drive the open HostForm through the stubbed WebView2, whose text shows the
 * address it went to. The HostForm-driven tests rely on the window folder: window.hwnd marks an
 * open window, and window.txt holds saved bounds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class LauncherTests {
  /// <summary>
  /// The build output folder, holding Launcher.exe, libuser32.dll.so, runtime/node.exe and the app
  /// scripts.
  /// </summary>
  static readonly string Dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
  const string Url = "http://127.0.0.1:8123/";

  /// <summary>
  /// Returns a fresh path without creating it.
  /// </summary>
  static string Temp() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

  // Arguments are single-quoted for Mono, which splits a command line by the shell's rules.
  static Process Start(string exe, params string[] args) {
    // Each argument is wrapped whole, e.g. "a b\" becomes 'a b\', so backslashes and double quotes
    // reach the launcher literally.
    string line = "'" + exe + "'";
    foreach (string a in args) line += " '" + a + "'";
    ProcessStartInfo si = new ProcessStartInfo("mono", line);
    si.UseShellExecute = false;
    return Process.Start(si);
  }

  // Runs Host.Run as the launcher does, and hands the open window to act on its own thread.
  static int Window(string folder, Action<HostForm, WebView2> act) {
    int code = -1;
    Thread t = new Thread(() => code = Host.Run(Url, folder));
    t.SetApartmentState(ApartmentState.STA);
    t.Start();
    // Polls for up to 30 s (600 × 50 ms). If window.hwnd never appears, OpenForms[0] throws.
    for (int i = 0; i < 600 && !File.Exists(Path.Combine(folder, "window.hwnd")); i++) Thread.Sleep(50);
    HostForm f = (HostForm)Application.OpenForms[0];
    // act runs on the form's UI thread and must close the form, or Run never returns and the 10 s
    // Join fails.
    f.Invoke((Action)(() => act(f, (WebView2)f.Controls[0])));
    Assert.True(t.Join(10000));
    return code;
  }

  [Fact]
  public void StartPassesArgumentsUnchanged() {
    string root = Temp();
    Directory.CreateDirectory(Path.Combine(root, "runtime"));
    Directory.CreateDirectory(Path.Combine(root, "app"));
    // The launcher is copied into a fresh root so that replacing the app script does not touch the
    // build output.
    foreach (string f in new[] { "Launcher.exe", "libuser32.dll.so", Path.Combine("runtime", "node.exe") })
      File.Copy(Path.Combine(Dir, f), Path.Combine(root, f));
    // The replacement takes the name of the first .js in the build's app folder, so the launcher
    // runs it in place of the real one.
    string script = Path.GetFileName(Directory.GetFiles(Path.Combine(Dir, "app"), "*.js")[0]);
    File.WriteAllText(Path.Combine(root, "app", script),
      "require('fs').writeFileSync('args.txt', process.argv.slice(2).join('\\n'))");
    // Trailing backslashes, embedded double quotes and doubled backslashes are where command-line
    // quoting usually breaks.
    string[] args = { "a b\\", "say \"hi\" now", "c:\\dir x\\\\" };
    using (Process p = Start(Path.Combine(root, "Launcher.exe"), args)) {
      Assert.True(p.WaitForExit(30000));
      Assert.Equal(0, p.ExitCode);
    }
    string got = Path.Combine(root, "args.txt");
    // The file may appear after the launcher exits, so this polls for up to 10 s.
    for (int i = 0; i < 100 && !File.Exists(got); i++) Thread.Sleep(100);
    Assert.Equal(args, File.ReadAllText(got).Split('\n'));
  }

  [Fact]
  public void TrayPollsAndEndsOnceTheServiceStops() {
    // Port 0 lets the OS pick a free port, which is released and then bound by HttpListener.
    TcpListener free = new TcpListener(IPAddress.Loopback, 0);
    free.Start();
    int port = ((IPEndPoint)free.LocalEndpoint).Port;
    free.Stop();
    HttpListener service = new HttpListener();
    service.Prefixes.Add("http://127.0.0.1:" + port + "/");
    service.Start();
    using (Process p = Start(Path.Combine(Dir, "Launcher.exe"), "--tray", port.ToString())) {
      IAsyncResult poll = service.BeginGetContext(null, null);
      Assert.True(poll.AsyncWaitHandle.WaitOne(15000));
      HttpListenerContext c = service.EndGetContext(poll);
      Assert.Equal("GET /api/tray", c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath);
      // Answers the first poll, then shuts the service, so the next poll fails and the tray is
      // expected to exit with 0.
      c.Response.Close(System.Text.Encoding.UTF8.GetBytes("{\"notice\":\"\"}"), false);
      service.Close();
      Assert.True(p.WaitForExit(20000));
      Assert.Equal(0, p.ExitCode);
    }
  }

  [Fact]
  public void WindowHostsOnlyLoopbackPages() {
    string folder = Temp();
    using (Process p = Start(Path.Combine(Dir, "Launcher.exe"), "--window", "http://example.com/", folder)) {
      Assert.True(p.WaitForExit(30000));
      Assert.Equal(1, p.ExitCode);
    }
    // The folder must not exist, so the address is rejected before anything is written.
    Assert.False(Directory.Exists(folder));
  }

  [Fact]
  public void WindowSavesItsBoundsAndReopensAtThem() {
    string folder = Temp();
    Rectangle saved = new Rectangle(150, 100, 800, 600), reopened = Rectangle.Empty;
    string page = null;
    Assert.Equal(0, Window(folder, (f, web) => { page = web.Text; f.Bounds = saved; f.Close(); }));
    Assert.Equal(Url, page);
    // Five space-separated fields: x, y, width, height, then a fifth, 0 here.
    Assert.Equal("150 100 800 600 0", File.ReadAllText(Path.Combine(folder, "window.txt")));
    Assert.False(File.Exists(Path.Combine(folder, "window.hwnd")));
    Assert.Equal(0, Window(folder, (f, web) => { reopened = f.Bounds; f.Close(); }));
    Assert.Equal(saved, reopened);
  }

  [Fact]
  public void PageClosesTheWindowFromItsOwnOriginOnly() {
    bool open = false;
    Assert.Equal(0, Window(Temp(), (f, web) => {
      // A message from another origin (port 9999) must leave the form open; the second one, from
      // Url, closes it so Run returns 0.
      web.CoreWebView2.PostFromPage("http://127.0.0.1:9999/", "close");
      open = !f.IsDisposed && f.Visible;
      web.CoreWebView2.PostFromPage(Url, "close");
    }));
    Assert.True(open);
  }

  [Theory]
  [InlineData("5000 5000 800 600 0")]
  [InlineData("100 100 300 200 0")]
  [InlineData("100 100 abc 600")]
  public void UnusableSavedBoundsFallBackToTheCentredDefault(string saved) {
    string folder = Temp();
    Directory.CreateDirectory(folder);
    // This form is built before window.txt exists, so its bounds are the centred default to
    // compare against.
    using (HostForm centred = new HostForm(Url, folder)) {
      File.WriteAllText(Path.Combine(folder, "window.txt"), saved);
      using (HostForm f = new HostForm(Url, folder)) Assert.Equal(centred.Bounds, f.Bounds);
    }
  }
}
