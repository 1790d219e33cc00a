// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), which cannot run here: no
// browser engine. It holds only the members SetupFenster calls. Navigate asks the
// WebResourceRequested handler for the page as a browser would and prints one line: status, URL,
// content type, size. Each line read from stdin that starts with "{" is raised as
// WebMessageReceived on the window's thread, any other line as NewWindowRequested with that URL.
// PostWebMessageAsJson prints the JSON as one line to stdout.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Completes at once in this stub; the real control creates its browser asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment);
            new Thread(Lesen) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }

        void Lesen()
        {
            for (string zeile; (zeile = Console.In.ReadLine()) != null;)
            {
                var z = zeile.Trim();
                if (z.Length > 0)
                    BeginInvoke(new Action(() => CoreWebView2.Eingabe(z)));
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored in this stub, while WebView2 uses them to find the runtime and
        /// to keep user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    /// <summary>
    /// These settings only store values in this stub; nothing reads them.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Nachricht;
        public string TryGetWebMessageAsString() => Nachricht;
    }

    public sealed class CoreWebView2
    {
        string filter;
        internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// Each call replaces the earlier filter and the context is ignored, whereas WebView2 keeps
        /// every filter added. Only a trailing * is handled, as a prefix match.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filter = uri.TrimEnd('*');

        public void Navigate(string uri)
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = uri } };
            if (filter != null && uri.StartsWith(filter))
                WebResourceRequested?.Invoke(this, e);
            var antwort = e.Response;
            var inhalt = new MemoryStream();
            using (antwort?.Content) antwort?.Content?.CopyTo(inhalt);
            var art = antwort?.Headers?.StartsWith("Content-Type: ") == true ? antwort.Headers.Substring(14) : "-";
            Console.WriteLine($"{antwort?.StatusCode ?? 0} {uri} {art} {inhalt.Length}");
        }

        public void PostWebMessageAsJson(string json) => Console.WriteLine(json);

        internal void Eingabe(string zeile)
        {
            if (zeile.StartsWith("{"))
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Nachricht = zeile });
            else
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = zeile });
        }
    }
}
