/*
 * Hosts the setup wizard as a WebView2 page inside a WinForms window and answers the page's
 * requests. Pages, styles and images under a fixed https prefix are served from embedded ui/
 * resources by a request handler. The page sends JSON messages carrying id, m and p; Nachricht
 * dispatches on m to local helpers or to the Windows, Linux, webspace and Proxmox installers. It
 * replies with the same id plus either ok and d, or a failure message. Log and Schritt push
 * unsolicited log and progress events through the same channel. Starten must run after the form
 * has loaded, since WebView2 needs a created window handle.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalvaTec
{
    /// <summary>
    /// Vollbild-Assistent: eigenes Fenster, dessen Seiten von der Einrichtung selbst lokal bereitgestellt werden.
    /// </summary>
    sealed class SetupFenster : Form
    {
        /// <summary>
        /// Every request under this prefix is answered by the WebResourceRequested handler, so the
        /// pages load without any local web server.
        /// </summary>
        const string Basis = "https://setup.lanvedor-radio/";
        readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7, 13, 22) };

        public SetupFenster()
        {
            Text = "RalvaTec – " + Programm.T("Einrichtung", "Setup") + " " + Programm.Version;
            Icon = Programm.Symbol();
            BackColor = Color.FromArgb(7, 13, 22);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 640);
            Size = new Size(1100, 780);
            WindowState = FormWindowState.Maximized;
            Controls.Add(web);
            Load += async (_, _) => await Starten();
        }

        async System.Threading.Tasks.Task Starten()
        {
            // A per-user data folder under LocalApplicationData is used, so WebView2 does not try
            // to create its data next to the executable.
            var benutzerordner = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalvaTec", "WebView2");
            var umgebung = await CoreWebView2Environment.CreateAsync(null, benutzerordner);
            await web.EnsureCoreWebView2Async(umgebung);
            var cw = web.CoreWebView2;
            cw.Settings.AreDevToolsEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.AreDefaultContextMenusEnabled = false;

            // Nur die lokalen Seiten der Einrichtung ausliefern.
            cw.AddWebResourceRequestedFilter(Basis + "*", CoreWebView2WebResourceContext.All);
            cw.WebResourceRequested += (_, e) =>
            {
                var pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
                var datei = "ui/" + pfad;
                var quelle = Programm.Ressource(datei);
                if (quelle == null)
                {
                    e.Response = cw.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
                    return;
                }
                // The Content-Type is chosen by file extension; unknown types are sent as a
                // generic binary stream.
                var art = Path.GetExtension(datei) switch
                {
                    ".html" => "text/html; charset=utf-8",
                    ".css" => "text/css; charset=utf-8",
                    ".js" => "text/javascript; charset=utf-8",
                    ".png" => "image/png",
                    ".svg" => "image/svg+xml",
                    _ => "application/octet-stream",
                };
                e.Response = cw.Environment.CreateWebResourceResponse(quelle, 200, "OK", "Content-Type: " + art);
            };

            // Links im Browser öffnen, nicht in der Einrichtung.
            cw.NewWindowRequested += (_, e) => { e.Handled = true; Programm.Oeffnen(e.Uri); };

            // The async handler lets long installs run without blocking the message pump.
            cw.WebMessageReceived += async (_, e) => await Nachricht(e.TryGetWebMessageAsString());

            // Navigation comes last, after the filter and handlers are registered, so the first
            // request is already intercepted.
            cw.Navigate(Basis + "index.html");
        }

        /// <summary>
        /// Installers call Log and Schritt from worker threads, so posting is marshalled to the UI
        /// thread with BeginInvoke. The null-conditional skips posting while WebView2 is not yet
        /// initialized.
        /// </summary>
        void Senden(object o)
        {
            var json = JsonSerializer.Serialize(o);
            if (InvokeRequired)
                BeginInvoke(new Action(() => web.CoreWebView2?.PostWebMessageAsJson(json)));
            else
                web.CoreWebView2?.PostWebMessageAsJson(json);
        }

        void Log(string t) => Senden(new { e = "log", d = t });
        void Schritt(int p, string t) => Senden(new { e = "schritt", d = new { p, t } });

        /// <summary>
        /// Malformed JSON is dropped without a reply. A missing id becomes 0 and a missing method
        /// becomes an empty string, which falls through to the unknown-method exception.
        /// </summary>
        async System.Threading.Tasks.Task Nachricht(string roh)
        {
            JsonNode msg;
            try { msg = JsonNode.Parse(roh); }
            catch { return; }
            var id = msg?["id"]?.GetValue<int>() ?? 0;
            var art = msg?["m"]?.GetValue<string>() ?? "";
            var p = msg?["p"];

            try
            {
                // Long SSH and web tests run through Task.Run so the UI thread stays responsive.
                // The install methods are awaited directly, since they run their own background
                // work.
                object ergebnis = art switch
                {
                    "info" => Info(),
                    "ordnerWaehlen" => OrdnerWaehlen(p?["start"]?.GetValue<string>()),
                    "dateiWaehlen" => DateiWaehlen(),
                    "portPruefen" => new { frei = Installieren.PortFrei(p?["port"]?.GetValue<int>() ?? 8425, Konfig.InstallierterOrdner()) },
                    "windows" => await Windows(p),
                    "sshTesten" => await System.Threading.Tasks.Task.Run<object>(() =>
                        LinuxSsh.Testen(JsonSerializer.Deserialize<LinuxSsh.Zugang>(p, JsonOptionen))),
                    "linux" => await Linux(p),
                    "webTesten" => await System.Threading.Tasks.Task.Run<object>(() =>
                        Webspace.Testen(JsonSerializer.Deserialize<Webspace.Zugang>(p, JsonOptionen))),
                    "webspace" => new { adresse = await Webspace.Installieren(JsonSerializer.Deserialize<Webspace.Zugang>(p, JsonOptionen), Log, Schritt) },
                    "anleitung" => Anleitung(),
                    "pveTesten" => await System.Threading.Tasks.Task.Run<object>(() =>
                        Proxmox.Testen(JsonSerializer.Deserialize<Proxmox.Plan>(p, JsonOptionen))),
                    "proxmox" => new { adresse = await Proxmox.Anlegen(JsonSerializer.Deserialize<Proxmox.Plan>(p, JsonOptionen), Log, Schritt) },
                    "oeffnen" => Oeffnen(p?["url"]?.GetValue<string>()),
                    "protokoll" => Oeffnen(Protokoll.Datei),
                    "beenden" => Beenden(),
                    _ => throw new Exception("Unbekannt: " + art),
                };
                // The reply echoes the request id so the page can match it to its pending call.
                Senden(new { id, ok = true, d = ergebnis });
            }
            catch (Exception f)
            {
                Protokoll.Schreiben($"Einrichtung {art}: {f}");
                // The message is shown (a wrapping exception already names its cause); the full
                // exception goes to the log file.
                Senden(new { id, ok = false, fehler = f.Message });
            }
        }

        /// <summary>
        /// Reports the current install, or defaults when none is found: mode anmeldung and port
        /// 8425.
        /// </summary>
        object Info()
        {
            var aktuell = Konfig.InstallierterOrdner();
            var k = aktuell != null ? Konfig.Laden(aktuell) : null;
            return new
            {
                version = Programm.Version,
                sprache = Programm.Deutsch ? "de" : "en",
                rechner = Environment.MachineName,
                standardOrdner = aktuell ?? Konfig.StandardOrdner,
                datenOrdner = Konfig.Datenordner,
                installiert = k?.Version,
                modus = k?.Modus ?? "anmeldung",
                port = k?.Port ?? 8425,
                aussen = k?.Aussen ?? "",
                anleitung = AnleitungDatei() != null,
                adressen = Adressen(),
            };
        }

        /// <summary>
        /// Collects distinct IPv4 addresses of active, non-loopback interfaces and skips 169.254
        /// link-local addresses. Any failure yields an empty list.
        /// </summary>
        static string[] Adressen()
        {
            try
            {
                return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                && i.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .Where(a => !a.StartsWith("169.254"))
                    .Distinct().ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Invoke runs the dialog on the UI thread and waits for it to close, so ziel is set before
        /// returning; it stays null when the user cancels.
        /// </summary>
        object OrdnerWaehlen(string start)
        {
            string ziel = null;
            Invoke(new Action(() =>
            {
                using var dlg = new FolderBrowserDialog { SelectedPath = start ?? "", UseDescriptionForTitle = true,
                    Description = Programm.T("Installationsordner wählen", "Choose installation folder") };
                if (dlg.ShowDialog(this) == DialogResult.OK) ziel = dlg.SelectedPath;
            }));
            return new { pfad = ziel };
        }

        object DateiWaehlen()
        {
            string ziel = null;
            Invoke(new Action(() =>
            {
                using var dlg = new OpenFileDialog
                {
                    Title = Programm.T("Privaten SSH-Schlüssel wählen", "Choose private SSH key"),
                    Filter = Programm.T("SSH-Schlüssel (OpenSSH, PuTTY .ppk)|*.*", "SSH key (OpenSSH, PuTTY .ppk)|*.*"),
                };
                if (dlg.ShowDialog(this) == DialogResult.OK) ziel = dlg.FileName;
            }));
            return new { pfad = ziel };
        }

        async System.Threading.Tasks.Task<object> Windows(JsonNode p)
        {
            var wunsch = JsonSerializer.Deserialize<Installieren.Wunsch>(p, JsonOptionen)!;
            await Installieren.Ausfuehren(wunsch, Log, Schritt);
            var frisch = Konfig.Laden(string.IsNullOrWhiteSpace(wunsch.Ordner) ? Konfig.StandardOrdner : wunsch.Ordner)!;
            var ausw = (frisch.Aussen ?? "").Trim();
            if (ausw.Length > 0 && !ausw.StartsWith("http"))
                ausw = "http://" + ausw + ":" + frisch.Port + "/";
            return new
            {
                adresse = frisch.Adresse,
                adressen = Adressen().Select(a => "http://" + a + ":" + frisch.Port + "/").ToArray(),
                aussen = ausw,
            };
        }

        async System.Threading.Tasks.Task<object> Linux(JsonNode p)
        {
            var z = JsonSerializer.Deserialize<LinuxSsh.Zugang>(p, JsonOptionen);
            return new { adresse = await LinuxSsh.Installieren(z, Log, Schritt) };
        }

        static string AnleitungDatei()
        {
            // The guide in the current language is tried first; Array.Find returns the first file
            // that exists next to the executable, or null.
            var ordner = Path.GetDirectoryName(Environment.ProcessPath);
            var namen = Programm.Deutsch
                ? new[] { "RalvaTec-Anleitung.rtf", "RalvaTec-Guide-English.rtf" }
                : new[] { "RalvaTec-Guide-English.rtf", "RalvaTec-Anleitung.rtf" };
            return Array.Find(namen.Select(n => Path.Combine(ordner!, n)).ToArray(), File.Exists);
        }

        object Anleitung()
        {
            var datei = AnleitungDatei();
            if (datei != null)
                Programm.Oeffnen(datei);
            else
                Programm.Oeffnen("https://hersteller.example/produkt/radio-server/");
            return true;
        }

        object Oeffnen(string ziel)
        {
            if (!string.IsNullOrEmpty(ziel))
                Programm.Oeffnen(ziel);
            return true;
        }

        object Beenden()
        {
            // Close is queued rather than called, so Nachricht can still send the reply for this
            // request first.
            BeginInvoke(new Action(Close));
            return true;
        }

        /// <summary>
        /// Case-insensitive matching lets the page's camelCase keys bind to the PascalCase
        /// properties.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptionen = new() { PropertyNameCaseInsensitive = true };
    }
}
