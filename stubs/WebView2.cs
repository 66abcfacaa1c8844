// STAND-IN for Microsoft.Web.WebView2 (an Edge renderer, not on Linux/Mono): no HTML is rendered.
// Scripts the launcher runs are written one per line to standard output and shown in the control;
// each line read from standard input is raised as a web message on the UI thread.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores both folders and always completes with a new environment, where WebView2 throws
        /// if no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;
        public string TryGetWebMessageAsString() => _message;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string Uri { get; } = "";
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok) => IsSuccess = ok;
        public bool IsSuccess { get; }
        public string WebErrorStatus => IsSuccess ? "" : "NotFound";
    }

    public sealed class CoreWebView2
    {
        readonly Microsoft.Web.WebView2.WinForms.WebView2 _owner;
        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner) => _owner = owner;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        // Never raised: no page runs here to open a window.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Treats the argument as a local file path and reports success only if that file exists,
        /// where WebView2 loads the given URI.
        /// </summary>
        public void Navigate(string uri)
        {
            bool ok = File.Exists(uri);
            _owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok))));
            if (ok) StartInput();
        }

        /// <summary>
        /// Runs no script and always returns the string null, where WebView2 returns the script's
        /// result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            string line = javaScript.Replace("\n", " ");
            Console.Out.WriteLine(line);
            Console.Out.Flush();
            _owner.ShowScript(line);
            return Task.FromResult("null");
        }

        int _reading;
        void StartInput()
        {
            if (Interlocked.Exchange(ref _reading, 1) != 0) return;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string msg = line.Trim();
                    if (msg.Length == 0) continue;
                    try { _owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(msg)))); }
                    catch (InvalidOperationException) { return; }
                }
            }) { IsBackground = true }.Start();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // The scripts run so far are its text.
    public class WebView2 : TextBox
    {
        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public double ZoomFactor { get; set; } = 1.0;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void ShowScript(string line) => AppendText(line + Environment.NewLine);
    }
}
