/*
 * Copies the server package embedded as paket.tgz to rented web space over SFTP or FTP, then
 * optionally checks the site over HTTP. Both protocols sit behind IZiel, chosen by Oeffnen, and
 * all remote paths are built from Basis plus a relative path. Testen connects, makes sure the base
 * folder exists, proves write access with a probe file, and reports the installed version and
 * entries that do not come from the package. Installieren lists what is already there and unpacks
 * the archive into memory, skipping data files and logos already present. It then creates every
 * folder, uploads the files with index.php last, and reports progress from 5 to 100 through the
 * schritt callback.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using FluentFTP;
using Renci.SshNet;

namespace RalvaTec;

/// <summary>
/// Webspace-Installation: überträgt LANVEDOR Radio per SFTP (oder FTP) auf einen Webspace,
/// ohne dass der Kunde ein Programm braucht.
///
/// Das Paket kommt fertig zusammengebaut mit (paket.tgz).
/// Vorhandene Daten und Logos werden dabei nicht überschrieben – Benutzer, Sender und Logos bleiben.
/// </summary>
internal static class Webspace
{
    public sealed class Zugang
    {
        public string? Host { get; set; }
        /// <summary>
        /// A value of 0 or below falls back to 22 for SFTP or 21 for FTP in the constructors.
        /// </summary>
        public int Port { get; set; }            // 21 (FTP) oder 22 (SFTP)
        public string Art { get; set; } = "sftp"; // sftp | ftp
        public string Benutzer { get; set; } = "";
        public string Passwort { get; set; } = "";
        public string Schluessel { get; set; } = "";  // SSH-Schlüssel (OpenSSH)
        /// <summary>
        /// Basis normalises this value, so backslashes, missing leading slashes and trailing
        /// slashes are all accepted.
        /// </summary>
        public string Ordner { get; set; } = "/";     // Basis, z.B. "/" oder "/htdocs"
        public string Domain { get; set; } = "";      // zum Prüfen nach dem Hochladen
    }

    /// <summary>
    /// Every path passed in is absolute on the server, built as base folder plus "/" plus a
    /// relative name.
    /// </summary>
    interface IZiel : IDisposable
    {
        bool Existiert(string pfad);
        void Ordner(string pfad);
        void Hochladen(Stream daten, string pfad);
        void Loeschen(string pfad);
        string[] Liste(string pfad);
        string Lesen(string pfad);
    }

    sealed class SftpZiel : IZiel
    {
        readonly SftpClient c;
        public SftpZiel(Zugang z)
        {
            // The connection data, including password or key, is prepared by LinuxSsh; the port
            // falls back to 22.
            var info = LinuxSsh.Info(new LinuxSsh.Zugang
            {
                Host = z.Host, SshPort = z.Port > 0 ? z.Port : 22,
                Benutzer = z.Benutzer, Passwort = z.Passwort, Schluessel = z.Schluessel
            });
            // The long operation timeout lets large single files upload without aborting.
            c = new SftpClient(info) { OperationTimeout = TimeSpan.FromMinutes(2) };
            LinuxSsh.Verbinden(c, info);
        }
        public bool Existiert(string p) => c.Exists(p);
        public void Ordner(string p) { if (!c.Exists(p)) c.CreateDirectory(p); }
        /// <summary>
        /// Rewinds the stream so a stream that was already read uploads from its start; true
        /// overwrites an existing file.
        /// </summary>
        public void Hochladen(Stream d, string p) { d.Position = 0; c.UploadFile(d, p, true); }
        public void Loeschen(string p) { if (c.Exists(p)) c.DeleteFile(p); }
        /// <summary>
        /// Drops "." and "..", so listings compare to package names the same way as with FTP.
        /// </summary>
        public string[] Liste(string p) => c.ListDirectory(p).Select(f => f.Name).Where(n => n is not "." and not "..").ToArray();
        /// <summary>
        /// The whole file is read into memory and decoded as UTF-8.
        /// </summary>
        public string Lesen(string p) { using var ms = new MemoryStream(); c.DownloadFile(p, ms); return System.Text.Encoding.UTF8.GetString(ms.ToArray()); }
        /// <summary>
        /// Disconnect errors are ignored so that Dispose always runs.
        /// </summary>
        public void Dispose() { try { c.Disconnect(); } catch { } c.Dispose(); }
    }

    sealed class FtpZiel : IZiel
    {
        readonly FtpClient c;
        public FtpZiel(Zugang z)
        {
            // FTP needs a host name before the client is built; the host is trimmed and the port
            // falls back to 21.
            if (string.IsNullOrWhiteSpace(z.Host)) throw new Exception(Programm.T("Bitte die FTP-Adresse eintragen.", "Please enter the FTP address."));
            c = new FtpClient(z.Host.Trim(), z.Benutzer ?? "", z.Passwort ?? "", z.Port > 0 ? z.Port : 21)
            {
                Config =
                {
                    EncryptionMode = FtpEncryptionMode.Auto,
                    ValidateAnyCertificate = false,  // nur Zertifikate, denen das System vertraut
                    ConnectTimeout = 20000, ReadTimeout = 60000,
                    DataConnectionType = FtpDataConnectionType.PASV
                }
            };
            try { c.Connect(); }
            catch (Exception e)
            {
                // Rewraps the failure with a hint about the provider's customer area, adding the
                // inner message and keeping the original as InnerException.
                throw new Exception(Programm.T(
                    "FTP-Anmeldung ging nicht. Bitte Adresse, Benutzer und Passwort prüfen (stehen im Kundenbereich deines Anbieters). ",
                    "FTP sign-in failed. Please check address, user and password (see your provider's customer area). ") + "(" + (e.InnerException?.Message ?? e.Message) + ")", e);
            }
        }
        public bool Existiert(string p) => c.FileExists(p) || c.DirectoryExists(p);
        /// <summary>
        /// Passing true also creates missing parent folders.
        /// </summary>
        public void Ordner(string p) { if (!c.DirectoryExists(p)) c.CreateDirectory(p, true); }
        /// <summary>
        /// A Failed status becomes an exception, so the upload loop stops instead of going on.
        /// </summary>
        public void Hochladen(Stream d, string p) { d.Position = 0; if (c.UploadStream(d, p, FtpRemoteExists.Overwrite, true) == FtpStatus.Failed) throw new Exception("FTP: " + p); }
        public void Loeschen(string p) { if (c.FileExists(p)) c.DeleteFile(p); }
        /// <summary>
        /// Entries are reduced to their last path segment so they match the bare names SFTP
        /// returns.
        /// </summary>
        public string[] Liste(string p) => c.GetNameListing(p).Select(Path.GetFileName).ToArray()!;
        /// <summary>
        /// A failed download yields an empty string, which makes Version return null.
        /// </summary>
        public string Lesen(string p) { c.DownloadBytes(out var b, p); return b is null ? "" : System.Text.Encoding.UTF8.GetString(b); }
        public void Dispose() { try { c.Disconnect(); } catch { } c.Dispose(); }
    }

    /// <summary>
    /// Anything but "ftp" in any case, including null, selects SFTP.
    /// </summary>
    static IZiel Oeffnen(Zugang z) => (z.Art ?? "sftp").ToLowerInvariant() == "ftp" ? new FtpZiel(z) : new SftpZiel(z);
    /// <summary>
    /// The root is represented as an empty string. Example: " htdocs\sub\ " becomes "/htdocs/sub";
    /// "/" becomes "". Callers therefore use "/" for listing and display, and paths like
    /// "/lib.php".
    /// </summary>
    static string Basis(Zugang z)
    {
        var o = (z.Ordner ?? "").Trim().Replace('\\', '/');
        if (o.Length == 0) o = "/";
        if (!o.StartsWith('/')) o = "/" + o;
        return o.TrimEnd('/');
    }

    /// <summary>Version aus lib.php, sonst null.</summary>
    static string? Version(string? libPhp)
    {
        // Returns the quoted text after the version assignment, or null when the file is missing
        // or has no match.
        var m = Regex.Match(libPhp ?? "", @"GLXR_VERSION = '([^']+)'");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Baut eine Verbindung auf und legt eine kleine Testdatei ab → kein Ratefall.</summary>
    public static object Testen(Zugang z)
    {
        using var ziel = Oeffnen(z);
        var basis = Basis(z);
        // The root is never created; any other base folder is created if missing.
        if (basis.Length > 0) ziel.Ordner(basis);

        // The listing is taken before the probe upload, so the probe does not count.
        var liste = ziel.Liste(basis.Length == 0 ? "/" : basis);
        // The name is dot-prefixed with six random hex characters, so it never collides with
        // package files and is filtered from the foreign list.
        var probe = basis + "/.lanvedor-radio-probe-" + Guid.NewGuid().ToString("N")[..6];
        // Uploads and deletes the probe; any failure in either step is reported as missing write
        // permission for that folder.
        try { using var ms = new MemoryStream("OK"u8.ToArray()); ziel.Hochladen(ms, probe); ziel.Loeschen(probe); }
        catch (Exception e) { throw new Exception(Programm.T("In den Ordner " + (basis.Length == 0 ? "/" : basis) + " darf dieser Zugang nicht schreiben. Bitte einen anderen Ordner wählen. ", "This account may not write to " + (basis.Length == 0 ? "/" : basis) + ". Please choose another folder. ") + "(" + e.Message + ")", e); }

        string? version = null;
        if (liste.Contains("lib.php"))
            try { version = Version(ziel.Lesen(basis + "/lib.php")); } catch { }
        // fremd holds at most six visible entries that are neither cgi-bin nor a top-level package
        // name. Except also removes duplicates.
        return new { ordner = basis.Length == 0 ? "/" : basis, anzahl = liste.Length, installiert = version, fremd = liste.Where(n => !n.StartsWith('.') && n != "cgi-bin").Except(PaketNamen()).Take(6).ToArray() };
    }

    /// <summary>Namen dessen, was aus dem Paket kommt – der Rest im Ordner ist der
    /// gemietete Webspace des Anbieters und gehört nicht zur Frage.</summary>
    static string[] PaketNamen()
    {
        using var roh = Programm.Ressource("paket.tgz");
        using var tgz = new GZipStream(roh, CompressionMode.Decompress);
        using var tar = new TarReader(tgz, leaveOpen: false);
        var namen = new HashSet<string>();
        // Passing false reads only the entry headers; the data is not copied.
        for (TarEntry? e; (e = tar.GetNextEntry(false)) is not null;)
        {
            var n = e.Name.TrimStart('.', '/');
            if (n.StartsWith("glxradio-server/")) n = n["glxradio-server/".Length..];
            // Example: "./glxradio-server/logos/a.png" becomes "glxradio-server/logos/a.png", then
            // "logos/a.png", then "logos".
            n = n.Split('/')[0];
            if (n.Length > 0) namen.Add(n);
        }
        return namen.ToArray();
    }

    public static async Task<string?> Installieren(Zugang z, Action<string> log, Action<int, string> schritt)
    {
        var domain = (z.Domain ?? "").Trim();
        if (domain.Length > 0 && !domain.StartsWith("http")) domain = "https://" + domain;
        domain = domain.TrimEnd('/');

        // The blocking network and archive work runs on the thread pool, so log and schritt are
        // called from that thread.
        await Task.Run(() =>
        {
            schritt(5, Programm.T("Verbinden", "Connecting"));
            using var ziel = Oeffnen(z);
            var basis = Basis(z);
            if (basis.Length > 0) ziel.Ordner(basis);

            var vorhanden = new HashSet<string>(ziel.Liste(basis.Length == 0 ? "/" : basis));
            if (vorhanden.Contains("lib.php"))
                try { var v = Version(ziel.Lesen(basis + "/lib.php")); if (v is not null) log(Programm.T("Vorhanden: Version " + v + " – wird aktualisiert, Benutzer und Sender bleiben.", "Found version " + v + " – updating, users and stations are kept.")); }
                catch { }
            var vorhandeneLogos = Array.Empty<string>();
            // Existing logo names are read once and later matched only by file name.
            if (vorhanden.Contains("logos"))
                try { vorhandeneLogos = ziel.Liste(basis + "/logos"); } catch { }

            // Paket entpacken – ohne Schreibzugriff auf die Platte (eigener Ordner im
            // Benutzerprofil scheitert bei gesperrten oder Netz-Laufwerken).
            var dateien = new List<(string pfad, byte[] inhalt)>();
            // Ordinal sorting puts a parent before its children, "a" before "a/b". The SFTP Ordner
            // creates only one level, so the order matters.
            var ordner = new SortedSet<string>(StringComparer.Ordinal);
            using (var roh = Programm.Ressource("paket.tgz"))
            using (var tgz = new GZipStream(roh, CompressionMode.Decompress))
            using (var tar = new TarReader(tgz, leaveOpen: false))
            {
                for (TarEntry? e; (e = tar.GetNextEntry()) is not null;)
                {
                    var n = e.Name.Replace('\\', '/').TrimStart('.').TrimStart('/');
                    if (n.StartsWith("glxradio-server/")) n = n["glxradio-server/".Length..];
                    if (n.Length == 0) continue;

                    // vorhandene Daten und Logos nie anrühren
                    if (e.EntryType == TarEntryType.Directory) { ordner.Add(n.TrimEnd('/')); continue; }
                    // Links and other special entries are skipped; only regular files are
                    // uploaded.
                    if (e.EntryType != TarEntryType.RegularFile && e.EntryType != TarEntryType.V7RegularFile) continue;

                    // Of the data folder, only .htaccess is replaced; stored users and stations
                    // stay as they are.
                    if (n.StartsWith("daten/") && n != "daten/.htaccess") continue;   // nicht anrühren
                    if (n.StartsWith("logos/") && vorhandeneLogos.Contains(Path.GetFileName(n))) continue;

                    using var ms = new MemoryStream();
                    e.DataStream?.CopyTo(ms);
                    dateien.Add((n, ms.ToArray()));
                    // Adds every ancestor folder. Example: "a/b/c.php" adds "a/b" and then "a".
                    for (var o = Path.GetDirectoryName(n)?.Replace('\\', '/'); !string.IsNullOrEmpty(o); o = Path.GetDirectoryName(o)?.Replace('\\', '/'))
                        ordner.Add(o);
                }
            }
            // daten and logos always exist afterwards, even if the package has no files in them.
            ordner.Add("daten"); ordner.Add("logos");

            schritt(12, Programm.T("Ordner anlegen", "Creating folders"));
            foreach (var o in ordner) ziel.Ordner(basis + "/" + o);

            var gesamt = dateien.Sum(x => (long)x.inhalt.Length);
            long gesendet = 0; int fertig = 0;
            // The sort is stable, so only index.php moves to the end and the entry page is
            // replaced after all other files are in place.
            foreach (var x in dateien.OrderBy(d => d.pfad == "index.php" ? 1 : 0))
            {
                using var ms = new MemoryStream(x.inhalt);
                ziel.Hochladen(ms, basis + "/" + x.pfad);
                gesendet += x.inhalt.Length;
                fertig++;
                // Progress runs from 12 to 90 by bytes. Example: 500 of 1000 bytes gives 12 + 39 =
                // 51. Math.Max guards an empty package.
                schritt(12 + (int)(gesendet * 78 / Math.Max(1, gesamt)), Programm.T($"Hochladen {fertig} von {dateien.Count}", $"Uploading {fertig} of {dateien.Count}"));
            }
            log(Programm.T($"{dateien.Count} Dateien hochgeladen nach {(basis.Length == 0 ? "/" : basis)}.", $"{dateien.Count} files uploaded to {(basis.Length == 0 ? "/" : basis)}."));
        });

        // Prüfen
        if (domain.Length > 0)
        {
            schritt(94, Programm.T("Prüfen", "Checking"));
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var antwort = await http.GetStringAsync(domain + "/status.php");
                // Looks for the exact text "ok":true with no spaces. Any other reply is logged,
                // cut to 200 characters.
                log(antwort.Contains("\"ok\":true") ? Programm.T("LANVEDOR Radio antwortet unter ", "LANVEDOR Radio answers at ") + domain
                    : Programm.T("Unerwartete Antwort: ", "Unexpected answer: ") + antwort[..Math.Min(200, antwort.Length)]);
                if (antwort.Contains("\"schreibbar\":false"))
                    log(Programm.T("Achtung: PHP darf den Ordner „daten“ nicht beschreiben. Bitte im FTP-Programm die Rechte von „daten“ auf 775 (oder 777) setzen.",
                                  "Warning: PHP may not write the “daten” folder. Please set its permissions to 775 (or 777) in your FTP program."));
            }
            catch (Exception e) { log(Programm.T("Hinweis: Die Adresse antwortet noch nicht (", "Note: the address does not answer yet (") + e.Message + Programm.T("). Zeigt die Subdomain auf diesen Ordner?", "). Does the subdomain point to this folder?")); }
        }
        schritt(100, Programm.T("Fertig", "Done"));
        // Returns the checked address with a trailing slash, or null when no domain was given.
        return domain.Length > 0 ? domain + "/" : null;
    }
}
