/*
 * Installs and removes the local web server on Windows. Ausfuehren stops any running copy and
 * unpacks the embedded web package. It copies the running executable and obtains PHP from an older
 * install, a bundled zip or a checksum-verified download. It then writes php.ini, checks that
 * php-cgi starts, registers the URL reservation, autostart, optional service, firewall rule,
 * shortcuts and uninstall entry, and polls status.php until the server answers. Progress goes out
 * as percent plus text through schritt and messages through log. Entfernen undoes the
 * registrations and deletes the program folder with a delayed cmd process; Befehl runs every
 * external tool for both paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RalvaTec;

/// <summary>
/// Einrichtung und Entfernung.
/// Die Programmdateien kommen als Ressource (paket.tgz) mit in der Datei.
/// </summary>
internal static class Installieren
{
    /// <summary>
    /// PhpBesorgen reads this release index as JSON; the "path" value found there is appended to
    /// PhpBasis to form the download URL.
    /// </summary>
    private const string PhpListe = "https://windows.php.net/downloads/releases/releases.json";
    private const string PhpBasis = "https://windows.php.net/downloads/releases/";
    private const string ZertifikateUrl = "https://curl.se/ca/cacert.pem";
    private const string VcUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    /// <summary>Prüft ohne Hinweis, ob der Port der Anwendung frei ist.</summary>
    public static bool PortFrei(int port, string eigenerOrdner)
    {
        // Any failure while querying listeners or processes counts as free, so this check alone
        // never blocks setup.
        try
        {
            // Only active TCP listeners are compared, on any local address, by port number alone.
            var belegt = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Any(e => e.Port == port);
            // A busy port still counts as free when another RalvaTec process is running, because
            // it is then taken to be this program's own server.
            if (!belegt) return true;
            // Nur ein laufender RalvaTec gilt nicht als Störung
            return Process.GetProcessesByName("RalvaTec").Any(p => p.Id != Environment.ProcessId);
        }
        catch { return true; }
    }

    // ------------------------------------------------------------------ Einrichten

    public sealed class Wunsch
    {
        /// <summary>
        /// Null or blank makes Ausfuehren use Konfig.StandardOrdner; otherwise the value is
        /// trimmed.
        /// </summary>
        public string Ordner { get; set; }
        public int Port { get; set; } = 8425;
        /// <summary>
        /// Only the exact string "dienst" selects service mode; Ausfuehren stores any other value
        /// as "anmeldung".
        /// </summary>
        public string Modus { get; set; } = "anmeldung";    // dienst | anmeldung
        public bool Firewall { get; set; } = true;
        public bool Verknuepfungen { get; set; } = true;
        /// <summary>
        /// Ausfuehren turns null into an empty string and trims the value before saving it in the
        /// config.
        /// </summary>
        public string Aussen { get; set; } = "";
    }

    /// <summary>
    /// The order of steps matters: old processes are stopped before web is deleted and the exe
    /// overwritten, and PHP must pass its start check before any start entries are registered.
    /// Exceptions from PHP acquisition or the second failed start check reach the caller; most
    /// later steps only log through Befehl.
    /// </summary>
    public static async Task Ausfuehren(Wunsch w, Action<string> log, Action<int, string> schritt)
    {
        var ordner = string.IsNullOrWhiteSpace(w.Ordner) ? Konfig.StandardOrdner : w.Ordner.Trim();
        // Read before anything is written, so the previously installed folder can still lend its
        // php directory to PhpBesorgen.
        var alt = Konfig.InstallierterOrdner();

        schritt(5, Programm.T("Alte Version anhalten", "Stopping old version"));
        // Stopping comes first so that files under web, the exe and the old php-cgi processes are
        // not locked during copying.
        AltesBeenden(log);

        schritt(12, Programm.T("Programmdateien kopieren", "Copying program files"));
        Directory.CreateDirectory(ordner);
        var web = Path.Combine(ordner, "web");
        // web is wiped on every run, so files dropped from the package do not linger; user data
        // lives in Konfig.Datenordner instead.
        if (Directory.Exists(web)) Directory.Delete(web, true);
        Directory.CreateDirectory(web);
        using (var gz = new System.IO.Compression.GZipStream(Programm.Ressource("paket.tgz"),
                   System.IO.Compression.CompressionMode.Decompress))
            await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(gz, web, true);
        // When the archive holds a top-level folder and no index.php sits at the root, every entry
        // of that folder is moved up one level and the folder removed.
        var fuehrenderOrdner = Path.Combine(web, "glxradio-server");    // falls mit führendem Ordner gepackt
        if (Directory.Exists(fuehrenderOrdner) && !File.Exists(Path.Combine(web, "index.php")))
        {
            foreach (var f in Directory.GetFileSystemEntries(fuehrenderOrdner))
            {
                var ziel = Path.Combine(web, Path.GetFileName(f));
                if (Directory.Exists(f)) Directory.Move(f, ziel); else File.Move(f, ziel, true);
            }
            Directory.Delete(fuehrenderOrdner, true);
        }
        log(Programm.T("Programmdateien kopiert nach ", "Program files copied to ") + web);

        var exe = Path.Combine(ordner, "RalvaTec.exe");
        // Skips the copy when setup already runs from the target exe, since a file cannot be
        // copied onto itself.
        if (!string.Equals(Path.GetFullPath(Environment.ProcessPath), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            File.Copy(Environment.ProcessPath, exe, true);

        var php = Path.Combine(ordner, "php");
        schritt(20, "PHP");
        // Download percent p is squeezed into the 20–50 range: p = 50 gives 20 + 1500/100 = 35, p
        // = 100 gives 50, just below the next step at 52.
        await PhpBesorgen(php, alt is null ? null : Path.Combine(alt, "php"), log,
            p => schritt(20 + p * 30 / 100, "PHP " + p + " %"));

        schritt(52, Programm.T("Zertifikate für https-Sender", "Certificates for https stations"));
        // Must precede PhpIni, which only writes the CA lines when cacert.pem exists at that
        // moment.
        await Zertifikate(php, log);
        PhpIni(php);

        schritt(58, Programm.T("PHP prüfen", "Checking PHP"));
        // One retry only: if PHP still fails after the runtime install, setup stops with an
        // exception.
        if (!PhpLaeuft(php, log))
        {
            log(Programm.T("PHP startet nicht. Lade die Microsoft Visual C++ Laufzeit …",
                           "PHP does not start. Downloading the Microsoft Visual C++ runtime …"));
            await VcLaufzeit(log);
            if (!PhpLaeuft(php, log))
                throw new Exception(Programm.T(
                    "PHP lässt sich auf diesem PC nicht starten. Bitte die Microsoft Visual C++ Laufzeit (x64) installieren und die Einrichtung wiederholen.",
                    "PHP cannot start on this PC. Please install the Microsoft Visual C++ runtime (x64) and run setup again."));
        }

        schritt(66, Programm.T("Start einrichten", "Setting up start"));
        Directory.CreateDirectory(Konfig.Datenordner);
        Directory.CreateDirectory(Konfig.Logoordner);
        // Recursive (/T) grant on the whole base folder; /C keeps going past errors, and with a
        // null log nothing is reported.
        Befehl("icacls", "\"" + Konfig.Basisordner + "\" /grant *S-1-5-32-545:(OI)(CI)M /T /C /Q", null);
        var k = new Konfig { Modus = w.Modus == "dienst" ? "dienst" : "anmeldung",
                             Port = w.Port, Ordner = ordner, Version = Programm.Version,
                             Aussen = (w.Aussen ?? "").Trim() };
        k.Speichern();

        // Ansprechadresse freigeben
        Befehl("netsh", $"http delete urlacl url=http://+:{w.Port}/", null);
        // The reservation for this port is deleted silently first, so an existing one from an
        // earlier setup does not make the add fail.
        Befehl("netsh", $"http add urlacl url=http://+:{w.Port}/ sddl=D:(A;;GX;;;WD)", log);

        // Autostart der Anmeldung
        using (var run = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            run.SetValue("RalvaTec", "\"" + exe + "\" --tray");

        // Any registered service is removed in both modes, so switching to login mode leaves no
        // service behind; service mode creates it anew below.
        DienstEntfernen(log);
        if (k.Modus == "dienst")
        {
            // The exe path is wrapped in escaped quotes inside binPath so paths with spaces
            // survive; sc.exe expects a space after each "=".
            Befehl("sc.exe", $"create RalvaTec binPath= \"\\\"{exe}\\\" --dienst\" start= delayed-auto DisplayName= \"RalvaTec\"", log);
            Befehl("sc.exe", "description RalvaTec \"LANVEDOR Radio: Internetradio für alle Geräte\"", log);
            // Restarts after 5, 10 and 60 seconds on failure; the failure count resets after 86400
            // seconds.
            Befehl("sc.exe", "failure RalvaTec reset= 86400 actions= restart/5000/restart/10000/restart/60000", log);
            Befehl("sc.exe", "start RalvaTec", log);
        }

        // Delete then add keeps repeated setups from stacking duplicate rules; the rule covers
        // only the private and domain profiles.
        if (w.Firewall)
        {
            schritt(80, Programm.T("Firewall-Freigabe", "Firewall rule"));
            Befehl("netsh", "advfirewall firewall delete rule name=\"RalvaTec\"", null);
            Befehl("netsh", $"advfirewall firewall add rule name=\"RalvaTec\" dir=in action=allow protocol=TCP localport={w.Port} profile=private,domain", log);
        }

        schritt(88, Programm.T("Startmenü und Deinstallation", "Start menu and uninstall"));
        if (w.Verknuepfungen) Verknuepfungen(exe, log);
        using (var u = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RalvaTec"))
        {
            u.SetValue("DisplayName", "RalvaTec");
            u.SetValue("DisplayVersion", Programm.Version);
            u.SetValue("Publisher", "LANVEDOR Tools");
            u.SetValue("DisplayIcon", exe);
            u.SetValue("InstallLocation", ordner);
            u.SetValue("UninstallString", "\"" + exe + "\" --entfernen");
            u.SetValue("URLInfoAbout", "https://vendor.example");
            u.SetValue("NoModify", 1, RegistryValueKind.DWord);
            u.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes: 52,428,800 bytes / 1024 = 51200; a failed size scan
            // gives 0.
            u.SetValue("EstimatedSize", (int)(OrdnerGroesse(ordner) / 1024), RegistryValueKind.DWord);
        }

        schritt(94, Programm.T("LANVEDOR Radio starten", "Starting LANVEDOR Radio"));
        // In service mode sc.exe has already started the server; login mode starts the tray
        // process in the user's session.
        if (k.Modus != "dienst") AlsBenutzerStarten(exe, "--tray", log);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        var laeuft = false;
        // Up to 30 attempts, each up to 4 s of request timeout plus 1 s pause, so the wait ends
        // after roughly 30 to 150 seconds.
        for (int i = 0; i < 30 && !laeuft; i++)
        {
            // Success needs the literal substring "ok":true in the reply; errors and timeouts are
            // swallowed and retried.
            try { laeuft = (await http.GetStringAsync(k.Adresse + "status.php")).Contains("\"ok\":true"); }
            catch { }
            if (!laeuft) await Task.Delay(1000);
        }
        log(laeuft ? Programm.T("LANVEDOR Radio läuft.", "LANVEDOR Radio is running.")
                   : Programm.T("LANVEDOR Radio antwortet noch nicht. Bitte im Infobereich nachsehen oder das Protokoll öffnen.",
                                "LANVEDOR Radio is not answering yet. Please check the tray icon or open the log."));
        schritt(100, Programm.T("Fertig", "Done"));
        Protokoll.Schreiben($"Eingerichtet: {ordner}, Modus {k.Modus}, Port {k.Port}, Version {Programm.Version}");
    }

    private static async Task PhpBesorgen(string ziel, string alt, Action<string> log, Action<int> prozent)
    {
        // Existence of php-cgi.exe is the only test; no version is compared, so a present PHP is
        // kept as is.
        if (File.Exists(Path.Combine(ziel, "php-cgi.exe")))
        {
            log(Programm.T("PHP ist schon vorhanden.", "PHP already present.")); return;
        }
        // Copying from the old install happens only when it has php-cgi.exe and is a different
        // folder by case-insensitive path.
        if (alt != null && File.Exists(Path.Combine(alt, "php-cgi.exe"))
            && !string.Equals(alt, ziel, StringComparison.OrdinalIgnoreCase))
        {
            OrdnerKopieren(alt, ziel);
            log(Programm.T("PHP übernommen aus ", "PHP taken from ") + alt); return;
        }
        Directory.CreateDirectory(ziel);
        // A zip next to the running exe wins over downloading; with several matches the highest by
        // ordinal string order is taken.
        var beigelegt = Directory.GetFiles(Path.GetDirectoryName(Environment.ProcessPath), "php-*-Win32-*-x64.zip")
            .OrderByDescending(x => x).FirstOrDefault();
        string zip;
        if (beigelegt != null)
        {
            zip = beigelegt;
            log(Programm.T("PHP aus ", "PHP from ") + beigelegt);
        }
        else
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LANVEDOR-Radio-Setup/" + Programm.Version);
            var liste = JsonNode.Parse(await http.GetStringAsync(PhpListe));
            string pfad = null, sumSoll = null;
            // Tried in this preference order; the first branch whose entry has a zip path is used,
            // together with its sha256 if given.
            foreach (var (ast, abi) in new[] { ("8.3", "nts-vs16-x64"), ("8.4", "nts-vs17-x64"), ("8.2", "nts-vs16-x64") })
            {
                // Null-conditional access lets a missing version or build key simply fall through
                // to the next candidate.
                var teil = liste?[ast]?[abi]?["zip"];
                if (teil?["path"] != null)
                {
                    pfad = teil["path"].GetValue<string>();
                    sumSoll = teil["sha256"]?.GetValue<string>();
                    break;
                }
            }
            if (pfad == null) throw new Exception(Programm.T("Auf windows.php.net wurde kein passendes PHP gefunden.", "No suitable PHP found on windows.php.net."));
            log(Programm.T("Lade ", "Downloading ") + PhpBasis + pfad);
            // The download lands inside the target folder and is deleted after extraction by the
            // StartsWith check below.
            zip = Path.Combine(ziel, "_php.zip");
            await Laden(http, PhpBasis + pfad, zip, prozent);
            // Verification only happens when the index provides a sha256; on mismatch the zip is
            // deleted and setup aborts.
            if (!string.IsNullOrEmpty(sumSoll))
            {
                string sum;
                using (var f = File.OpenRead(zip))
                    sum = Convert.ToHexString(await SHA256.HashDataAsync(f));
                if (!sum.Equals(sumSoll, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(zip);
                    throw new Exception(Programm.T("Die PHP-Datei ist beschädigt angekommen (Prüfsumme falsch). Bitte noch einmal versuchen.",
                                                   "The PHP download is damaged (checksum mismatch). Please try again."));
                }
                log(Programm.T("Prüfsumme in Ordnung.", "Checksum OK."));
            }
        }
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, ziel, true);
        // Deletes only a zip lying under ziel, that is a downloaded one; a bundled zip beside the
        // exe is left in place.
        if (zip.StartsWith(ziel, StringComparison.OrdinalIgnoreCase)) File.Delete(zip);
        if (!File.Exists(Path.Combine(ziel, "php-cgi.exe")))
            throw new Exception(Programm.T("Im PHP-Paket fehlt php-cgi.exe.", "php-cgi.exe is missing in the PHP package."));
        log(Programm.T("PHP bereit.", "PHP ready."));
    }

    /// <summary>
    /// Streams the response to disk in 64 KiB chunks instead of buffering it, reporting whole
    /// percent values to an optional callback.
    /// </summary>
    private static async Task Laden(HttpClient http, string url, string ziel, Action<int> prozent)
    {
        using var antwort = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        antwort.EnsureSuccessStatusCode();
        // Without Content-Length the total is 0 and every reported percent stays 0.
        var gesamt = antwort.Content.Headers.ContentLength ?? 0;
        using var ein = await antwort.Content.ReadAsStreamAsync();
        using var aus = File.Create(ziel);
        var puffer = new byte[65536];
        long gelesen = 0; int letzte = -1, n;
        while ((n = await ein.ReadAsync(puffer)) > 0)
        {
            await aus.WriteAsync(puffer.AsMemory(0, n));
            gelesen += n;
            // Example: 30,000,000 of 60,000,000 bytes gives 50; the callback fires only when this
            // integer changes, so at most about 101 times.
            int p = gesamt > 0 ? (int)(gelesen * 100 / gesamt) : 0;
            if (p != letzte) { letzte = p; prozent?.Invoke(p); }
        }
    }

    // ---------------------------------------------------------------- curl.cainfo/openssl.cafile

    private static async Task Zertifikate(string php, Action<string> log)
    {
        // The new list goes to a .neu file first and replaces cacert.pem only if larger than
        // 100,000 bytes and containing "BEGIN CERTIFICATE"; otherwise the old file stays.
        var ziel = Path.Combine(php, "cacert.pem");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            var tmp = ziel + ".neu";
            await Laden(http, ZertifikateUrl, tmp, null);
            if (new FileInfo(tmp).Length > 100_000 && File.ReadAllText(tmp).Contains("BEGIN CERTIFICATE"))
            {
                File.Move(tmp, ziel, true);
                log(Programm.T("Zertifikatsliste aktualisiert.", "Certificate list updated."));
            }
            else File.Delete(tmp);
        }
        catch (Exception e)
        {
            // A failure is only reported when no older cacert.pem exists; an existing one keeps
            // being used.
            if (!File.Exists(ziel))
                log(Programm.T("Hinweis: Zertifikatsliste nicht geladen (", "Note: certificate list not loaded (")
                    + e.Message + Programm.T("). https-Sender gehen erst nach erneuter Einrichtung.",
                                             "). https stations work after running setup again."));
        }
    }

    private static void PhpIni(string php)
    {
        // Paths in php.ini are written with forward slashes.
        var fehler = Path.Combine(Konfig.Basisordner, "php-fehler.log").Replace('\\', '/');
        var ca = Path.Combine(php, "cacert.pem").Replace('\\', '/');
        // The whole file is rewritten on each setup; without cacert.pem the two CA entries become
        // empty lines.
        var inhalt = string.Join("\r\n", new[]
        {
            "; RalvaTec - wird bei jeder Einrichtung neu geschrieben",
            "extension_dir=\"" + Path.Combine(php, "ext").Replace('\\', '/') + "\"",
            "extension=curl", "extension=openssl", "extension=sodium", "extension=fileinfo",
            "output_buffering=0", "implicit_flush=1", "max_execution_time=0", "memory_limit=128M",
            "date.timezone=Europe/Berlin", "default_charset=UTF-8",
            "display_errors=Off", "log_errors=On",
            "error_log=\"" + fehler + "\"",
            "cgi.force_redirect=1", "expose_php=Off",
            File.Exists(Path.Combine(php, "cacert.pem")) ? "curl.cainfo=\"" + ca + "\"" : "",
            File.Exists(Path.Combine(php, "cacert.pem")) ? "openssl.cafile=\"" + ca + "\"" : "",
            "",
        });
        File.WriteAllText(Path.Combine(php, "php.ini"), inhalt);
    }

    private static bool PhpLaeuft(string php, Action<string> log)
    {
        try
        {
            // php-cgi -v both checks that the binary loads its runtime and yields the version line
            // for the log.
            var p = new ProcessStartInfo(Path.Combine(php, "php-cgi.exe"), "-v")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // PHPRC points at the php folder so the freshly written php.ini and its extension list
            // are what gets tested.
            p.Environment["PHPRC"] = php;
            using var proc = Process.Start(p);
            // Standard output is read to the end before waiting, so the 15 s limit only applies
            // once output has closed; standard error is redirected but not read.
            var aus = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(15000);
            // Success needs exit code 0 and output starting with "PHP"; only the first output line
            // is logged.
            if (proc.ExitCode == 0 && aus.StartsWith("PHP"))
            {
                log(aus.Split('\n')[0].Trim()); return true;
            }
        }
        catch (Exception e) { log("PHP: " + e.Message); }
        return false;
    }

    private static async Task VcLaufzeit(Action<string> log)
    {
        // The installer file is removed in finally whatever the outcome; download or start errors
        // propagate to Ausfuehren.
        var datei = Path.Combine(Path.GetTempPath(), "lanvedor-radio-vc_redist.x64.exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            await Laden(http, VcUrl, datei, null);
            var p = new ProcessStartInfo(datei, "/install /quiet /norestart")
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            using var proc = Process.Start(p);
            // Waits up to five minutes; the exit code is only logged, and Ausfuehren judges
            // success by starting PHP again.
            proc.WaitForExit(300_000);
            log("Visual C++: " + proc.ExitCode);
        }
        finally { try { File.Delete(datei); } catch { } }
    }

    /// <summary>
    /// Target paths come from replacing the source path text inside each full path; folders are
    /// created before files are copied with overwrite.
    /// </summary>
    private static void OrdnerKopieren(string von, string nach)
    {
        foreach (var d in Directory.GetDirectories(von, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(von, nach));
        Directory.CreateDirectory(nach);
        foreach (var f in Directory.GetFiles(von, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(von, nach), true);
    }

    // -------------------------------------------------------------- Dienst und Anwendung

    /// <summary>Hält die laufende Anwendung und den Dienst an und beendet die Unterprozesse.</summary>
    private static void AltesBeenden(Action<string> log)
    {
        try
        {
            // When the service does not exist, accessing it throws and the catch skips straight to
            // killing processes.
            using var sc = new System.ServiceProcess.ServiceController("RalvaTec");
            if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                sc.Stop(); sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                log(Programm.T("Dienst angehalten.", "Service stopped."));
            }
        }
        catch { }
        // Every other process with the program's name is killed together with its child processes,
        // waiting up to 5 s each.
        foreach (var p in Process.GetProcessesByName("RalvaTec"))
            if (p.Id != Environment.ProcessId) { try { p.Kill(true); p.WaitForExit(5000); } catch { } }

        var alt = Konfig.InstallierterOrdner();
        // A php-cgi process is killed only when its executable lies under the installed folder;
        // reading MainModule may throw for other processes, which is ignored.
        foreach (var p in Process.GetProcessesByName("php-cgi"))
        {
            try
            {
                if (alt != null && p.MainModule?.FileName?.StartsWith(alt, StringComparison.OrdinalIgnoreCase) == true)
                { p.Kill(true); p.WaitForExit(3000); }
            }
            catch { }
        }
    }

    private static void DienstEntfernen(Action<string> log)
    {
        // Reading Status throws for an unregistered service, which serves as the existence test.
        try { using var sc = new System.ServiceProcess.ServiceController("RalvaTec"); _ = sc.Status; }
        catch { return; }   // Dienst nicht vorhanden
        // The stop result is not logged because it fails for a service that is already stopped.
        Befehl("sc.exe", "stop RalvaTec", null);
        Befehl("sc.exe", "delete RalvaTec", log);
    }

    /// <summary>
    /// Creates shortcuts for all users in the start menu and on the desktop; the first failure
    /// skips the remaining ones and is logged.
    /// </summary>
    private static void Verknuepfungen(string exe, Action<string> log)
    {
        try
        {
            var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                                      "Programs", "RalvaTec");
            Directory.CreateDirectory(ordner);
            Lnk(Path.Combine(ordner, "LANVEDOR Radio.lnk"), exe, "--oeffnen",
                Programm.T("LANVEDOR Radio im Browser öffnen", "Open LANVEDOR Radio in the browser"));
            Lnk(Path.Combine(ordner, "Sender-Logos.lnk"), exe, "--logos",
                Programm.T("Ordner für eigene Sender-Logos", "Folder for your station logos"));
            Lnk(Path.Combine(ordner, "RalvaTec (Infobereich).lnk"), exe, "--tray",
                Programm.T("Symbol im Infobereich starten", "Start tray icon"));
            // Empty arguments start the exe without a switch.
            Lnk(Path.Combine(ordner, "RalvaTec einrichten.lnk"), exe, "",
                Programm.T("Einrichtung und Aktualisierung", "Setup and update"));
            Lnk(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                             "LANVEDOR Radio.lnk"), exe, "--oeffnen",
                Programm.T("LANVEDOR Radio im Browser öffnen", "Open LANVEDOR Radio in the browser"));
        }
        catch (Exception e) { log(Programm.T("Verknüpfungen: ", "Shortcuts: ") + e.Message); }
    }

    private static void Lnk(string datei, string exe, string args, string text)
    {
        // WScript.Shell is used through late-bound COM, so member names are resolved only at run
        // time.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        var link = shell.CreateShortcut(datei);
        link.TargetPath = exe;
        link.Arguments = args;
        link.Description = text;
        // ",0" selects the first icon inside the exe.
        link.IconLocation = exe + ",0";
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        link.Save();
    }

    /// <summary>Startet einen Vorgang als der angemeldete Benutzer (für den Autostart bei der Anmeldung).</summary>
    private static void AlsBenutzerStarten(string exe, string args, Action<string> log)
    {
        try
        {
            // Über die Oberfläche des angemeldeten Benutzers (explorer), damit das Programm
            // in der Sitzung des Benutzers erscheint.
            var datei = Path.Combine(Path.GetDirectoryName(exe), "_start.lnk");
            // The helper shortcut stays in the program folder and is overwritten on each start.
            Lnk(datei, exe, args, "RalvaTec");
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + datei + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception e) { log("Start: " + e.Message); }
    }

    /// <summary>
    /// Returns the tool's exit code, or -1 when it cannot be started; a null log suppresses all
    /// messages.
    /// </summary>
    public static int Befehl(string prog, string args, Action<string> log)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(prog, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Standard output is read fully before standard error.
            var aus = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(60000);
            // Output is logged only for a non-zero exit code with some text; success stays silent.
            if (log != null && p.ExitCode != 0 && aus.Trim().Length > 0)
                log(prog + ": " + aus.Trim());
            return p.ExitCode;
        }
        catch (Exception e) { log?.Invoke(prog + ": " + e.Message); return -1; }
    }

    /// <summary>
    /// Sum in bytes of all files below the folder; any error gives 0.
    /// </summary>
    private static long OrdnerGroesse(string o)
    {
        try { return new DirectoryInfo(o).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    // ---------------------------------------------------------------- Entfernen

    public static void Entfernen(bool still)
    {
        // Without a recorded installation, the folder this program runs from is used.
        var ordner = Konfig.InstallierterOrdner() ?? Konfig.Programmordner;
        // still=true skips both dialogs; anything but Yes cancels without changes.
        if (!still && System.Windows.Forms.MessageBox.Show(Programm.T(
                "RalvaTec entfernen?\n\nDeine Daten (Benutzer, Sender, Logos, Lizenz) bleiben in\n" +
                Konfig.Basisordner + "\nund werden bei einer neuen Einrichtung wieder benutzt.",
                "Remove RalvaTec?\n\nYour data (users, stations, logos, licence) stays in\n" +
                Konfig.Basisordner + "\nand is reused when you set it up again."),
                "RalvaTec", System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            return;

        // Kernmodul-Verknüpfung zurückziehen, solange das Programm noch läuft
        CloudTrennen();
        // Discarding loggers, since removal has no progress log.
        AltesBeenden(_ => { });
        DienstEntfernen(_ => { });

        // The port comes from the saved config so the reservation on the configured port is
        // deleted.
        var cfg = Konfig.Laden(ordner);
        Befehl("netsh", $"http delete urlacl url=http://+:{cfg.Port}/", null);
        Befehl("netsh", "advfirewall firewall delete rule name=\"RalvaTec\"", null);
        try
        {
            using var run = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue("RalvaTec", false);
        }
        catch { }
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RalvaTec", false);
        }
        catch { }
        try
        {
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                                          "Programs", "RalvaTec"), true);
        }
        catch { }
        try
        {
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                                     "LANVEDOR Radio.lnk"));
        }
        catch { }

        // Programmordner löschen (das Programm kann sich nicht selbst entfernen)
        if (File.Exists(Path.Combine(ordner, "einrichtung.json")))
        {
            // cmd waits 3 s before rmdir so this process can exit and release its exe; only runs
            // when einrichtung.json is present in the folder.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + ordner + "\"")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        if (!still)
            System.Windows.Forms.MessageBox.Show(Programm.T("RalvaTec wurde entfernt.", "RalvaTec was removed."),
                "RalvaTec", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
    }

    /// <summary>
    /// Hebt eine noch bestehende Verknüpfung im Kernmodul auf (mit dem gemerkten Modul-Schlüssel)
    /// und verwirft danach den gemerkten Schlüssel.
    /// </summary>
    private static void CloudTrennen()
    {
        // All errors are swallowed, so removal continues when the server cannot be reached.
        try
        {
            var datei = Path.Combine(Konfig.Datenordner, "cloud.json");
            if (!File.Exists(datei)) return;
            var werte = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(datei));
            var basis = werte?["basis"]?.GetValue<string>();
            var schluessel = werte?["modul_schluessel"]?.GetValue<string>();
            // Both the base address and the stored key are required; otherwise cloud.json stays
            // untouched.
            if (string.IsNullOrEmpty(basis) || string.IsNullOrEmpty(schluessel)) return;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var anfrage = new HttpRequestMessage(HttpMethod.Delete, basis.TrimEnd('/') + "/api/kern/verknuepfen");
            anfrage.Headers.Add("X-LANVEDOR-Modul-Schluessel", schluessel);
            // Synchronous call; the file is deleted once Send returns, whatever the status code,
            // but kept if Send throws.
            http.Send(anfrage);
            File.Delete(datei);
        }
        catch { }
    }
}
