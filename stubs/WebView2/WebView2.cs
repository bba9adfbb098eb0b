// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), built only off Windows where
// the browser engine can't run. It renders nothing: it prints on standard output what the program
// asks of the page, and takes the page's side from standard input, so the program's own code runs
// and a person can drive it. It holds only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow,
        DenyCors
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private static readonly List<CoreWebView2> _pages = new List<CoreWebView2>();
        private static Thread? _inputThread;
        private readonly WinForms.WebView2 _owner;
        private readonly Dictionary<string, string> _hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(WinForms.WebView2 owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        internal static void Print(string text)
        {
            // One line per output, so a reader or a test can match it.
            Console.WriteLine("[webview] " + Regex.Replace(text, @"\s*\r?\n\s*", " "));
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _hostFolders[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Print($"document-created script: {javaScript.Length} characters");
            return Task.FromResult("script-1");
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Print($"navigation to {uri} cancelled");
                return;
            }

            string target = uri;
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && _hostFolders.TryGetValue(parsed.Host, out var folder))
            {
                var file = Path.Combine(folder, Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/')));
                target = $"{uri} -> {file} ({(File.Exists(file) ? "found" : "missing")})";
            }
            Print("navigate " + target);

            lock (_pages)
            {
                _pages.Remove(this);
                _pages.Add(this);
                if (_inputThread == null)
                {
                    _inputThread = new Thread(ReadInput) { IsBackground = true, Name = "webview-input" };
                    _inputThread.Start();
                }
            }
            _owner.RaiseNavigationCompleted();
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Print("script: " + javaScript);
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Print("message: " + webMessageAsJson);
        }

        private static void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                CoreWebView2? page;
                lock (_pages)
                {
                    // A closed popup hands the input back to the page under it.
                    page = _pages.LastOrDefault(p => !p._owner.IsDisposed && p._owner.IsHandleCreated);
                }
                if (page == null)
                {
                    Print("no page to receive: " + line);
                    continue;
                }
                var input = line.Trim();
                try
                {
                    page._owner.BeginInvoke(new Action(() => page.Receive(input)));
                }
                catch (InvalidOperationException)
                {
                    Print("no page to receive: " + line);
                }
            }
        }

        private void Receive(string input)
        {
            if (input.StartsWith("navigate ", StringComparison.Ordinal))
            {
                Navigate(input.Substring("navigate ".Length).Trim());
            }
            else if (input.StartsWith("open ", StringComparison.Ordinal))
            {
                var args = new CoreWebView2NewWindowRequestedEventArgs(input.Substring("open ".Length).Trim());
                NewWindowRequested?.Invoke(this, args);
                Print($"window.open {args.Uri} {(args.Handled ? "handled" : "not handled")}");
            }
            else
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(input));
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        // Null until EnsureCoreWebView2Async has run, as with the real control.
        public CoreWebView2? CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.Print("navigate to string: " + htmlContent);
            RaiseNavigationCompleted();
        }

        internal void RaiseNavigationCompleted()
        {
            // Completion comes later, from the message loop, as a real navigation's does.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
            }
            else
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
            }
        }
    }
}
