// Stand-in for the WebView2 SDK and its runtime (a renderer), compiled in where Windows is not:
// only the members Host.cs uses. There is no script engine: the view shows the address it went
// to and the messages posted to the page.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2EnvironmentOptions { }

  public class CoreWebView2Environment {
    /// <summary>
    /// The real method returns the installed runtime's version and throws when no runtime is found;
    /// this stub always returns a fixed string.
    /// </summary>
    public static string GetAvailableBrowserVersionString(string folder, CoreWebView2EnvironmentOptions options) { return "stand-in"; }
    public static Task<CoreWebView2Environment> CreateAsync(string folder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsSwipeNavigationEnabled { get; set; }
    public bool IsNonClientRegionSupportEnabled { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    readonly string message;
    public CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
    public string Source { get; private set; }
    public string TryGetWebMessageAsString() { return message; }
  }

  public class CoreWebView2 {
    readonly Control view;
    internal CoreWebView2(Control view) { this.view = view; Settings = new CoreWebView2Settings(); }
    public CoreWebView2Settings Settings { get; private set; }
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) { return Task.FromResult(""); }
    /// <summary>
    /// No script runs, and the result is always "null", whereas the real call returns the script's
    /// result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult("null"); }

    /// <summary>
    /// The real Navigate starts navigation asynchronously; here NavigationStarting fires before
    /// Navigate returns.
    /// </summary>
    public void Navigate(string uri) {
      CoreWebView2NavigationStartingEventArgs a = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      if (NavigationStarting != null) NavigationStarting(this, a);
      if (a.Cancel) return;
      view.Text = uri;
    }

    public void PostWebMessageAsString(string message) { view.Text += "\n" + message; }

    // Stands for the page at source posting a message with window.chrome.webview.postMessage.
    public void PostFromPage(string source, string message) {
      if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(source, message));
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;

  public class WebView2 : Control {
    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment env) {
      CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(0);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) { TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); }
  }
}
