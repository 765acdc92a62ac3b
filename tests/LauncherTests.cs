using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests {
  static readonly string Dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);

  static Process Start(params string[] args) {
    ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Launcher.exe") + "\" " + string.Join(" ", args));
    si.UseShellExecute = false;
    return Process.Start(si);
  }

  [Fact]
  public void WindowHostsOnlyLoopbackPages() {
    string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    using (Process p = Start("--window", "http://example.com/", folder)) {
      Assert.True(p.WaitForExit(30000));
      Assert.Equal(1, p.ExitCode);
    }
    Assert.False(Directory.Exists(folder));
  }
}
