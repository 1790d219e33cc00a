/*
 * Drives setup on a remote server over SSH. Info turns a Zugang into SSH.NET connection data,
 * Verbinden connects and rewords connection failures, and AlsRoot runs commands as root.
 * Uebertragung uploads over a second SFTP connection and checks each file with sha256sum on the
 * server. Testen inspects a server without changing it. Installieren uploads the script, the
 * package and a settings file into a temporary folder, runs the script as root while turning its
 * output into log lines and progress, and then removes the folder. Errors reach the caller as
 * exceptions with text from Programm.T.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RalvaTec;

/// <summary>
/// Einrichtung auf einem Linux-Server oder Raspberry Pi per SSH (Debian, Ubuntu, Raspberry Pi OS),
/// und der SSH-Zugang, den Webspace (SFTP) und Proxmox mitbenutzen.
/// </summary>
internal static class LinuxSsh
{
    /// <summary>Zugang und Wünsche; die Seite schickt beides in einem Objekt.</summary>
    public sealed class Zugang
    {
        public string? Host { get; set; }
        public int SshPort { get; set; } = 22;
        public string Benutzer { get; set; } = "";
        public string Passwort { get; set; } = "";     // auch die Passphrase des Schlüssels
        public string Schluessel { get; set; } = "";   // privater Schlüssel (OpenSSH oder PuTTY .ppk)
        /// <summary>
        /// The port the installed server listens on, not SshPort; Installieren also uses it for the
        /// fallback address.
        /// </summary>
        public int Port { get; set; } = 8425;          // Web-Port
        public string Domain { get; set; } = "";
        public string Ssl { get; set; } = "";          // E-Mail für Let's Encrypt, leer = kein Zertifikat
    }

    public static ConnectionInfo Info(Zugang z)
    {
        if (string.IsNullOrWhiteSpace(z.Host))
            throw new Exception(Programm.T("Bitte die Adresse des Servers eintragen.", "Please enter the server address."));
        var benutzer = (z.Benutzer ?? "").Trim();
        var wege = new List<AuthenticationMethod>();
        if (!string.IsNullOrWhiteSpace(z.Schluessel))
        {
            // A key that cannot be read throws here instead of falling back to the password. An
            // empty password means the key has no passphrase.
            try { wege.Add(new PrivateKeyAuthenticationMethod(benutzer, new PrivateKeyFile(z.Schluessel.Trim(), string.IsNullOrEmpty(z.Passwort) ? null : z.Passwort))); }
            catch (Exception e)
            {
                throw new Exception(Programm.T("Der SSH-Schlüssel lässt sich nicht lesen (", "The SSH key cannot be read (") + e.Message
                    + Programm.T("). Ist es ein privater Schlüssel (OpenSSH oder PuTTY .ppk) und stimmt seine Passphrase (Feld Passwort)?",
                                 "). Is it a private key (OpenSSH or PuTTY .ppk), and is its passphrase (password field) right?"));
            }
        }
        // Password sign-in is also offered when a password is given. When no key is set it is the
        // only method, even with an empty password, so the list is never empty.
        if (!string.IsNullOrEmpty(z.Passwort) || wege.Count == 0)
            wege.Add(new PasswordAuthenticationMethod(benutzer, z.Passwort ?? ""));
        // An SSH port of 0 or less falls back to 22.
        return new ConnectionInfo(z.Host.Trim(), z.SshPort > 0 ? z.SshPort : 22, benutzer, wege.ToArray()) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>Verbindet; der SHA256-Fingerabdruck des Host-Schlüssels geht an den Rückruf.</summary>
    public static void Verbinden(BaseClient c, ConnectionInfo info, Action<string>? fingerabdruck = null)
    {
        // A new handler is added on every call; the fingerprint reaches the callback as SHA256:
        // followed by the value.
        c.HostKeyReceived += (_, e) =>
        {
            fingerabdruck?.Invoke("SHA256:" + e.FingerPrintSHA256);
            e.CanTrust = true;
        };
        // Only these three failures are reworded; any other exception passes through unchanged.
        try { c.Connect(); }
        catch (SshAuthenticationException)
        {
            throw new Exception(Programm.T($"Anmeldung als „{info.Username}“ abgelehnt. Bitte Benutzer, Passwort und Schlüssel prüfen.",
                                           $"Sign-in as “{info.Username}” refused. Please check user, password and key."));
        }
        catch (SocketException e)
        {
            throw new Exception(Programm.T($"{info.Host}:{info.Port} ist nicht erreichbar ({e.Message}). Stimmen Adresse und SSH-Port, und ist der Rechner an?",
                                           $"{info.Host}:{info.Port} cannot be reached ({e.Message}). Are address and SSH port right, and is the machine on?"));
        }
        catch (SshOperationTimeoutException)
        {
            throw new Exception(Programm.T($"{info.Host}:{info.Port} antwortet nicht (Zeitüberschreitung).", $"{info.Host}:{info.Port} does not answer (timeout)."));
        }
    }

    /// <summary>Führt einen Befehl aus und gibt seine Ausgabe ohne Leerraum an den Enden zurück.</summary>
    public static string Lauf(SshClient c, string befehl) => c.RunCommand(befehl).Result.Trim();

    /// <summary>Für die Shell in einfache Anführungszeichen gesetzt: it's → 'it'\''s'.</summary>
    public static string Q(string s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";

    /// <summary>Startet den Befehl als root: direkt oder über sudo -S, dem das Passwort auf die Eingabe gegeben wird.</summary>
    static (SshCommand cmd, IAsyncResult lauf) AlsRoot(SshClient c, string befehl, bool root, string passwort)
    {
        // -S makes sudo read the password from stdin, and -p '' keeps its prompt out of the
        // output. 2>&1 puts the command's errors into OutputStream, so Installieren logs them too.
        // As root, nothing is prefixed and nothing is written.
        var cmd = c.CreateCommand((root ? "" : "sudo -S -p '' ") + befehl + " 2>&1");
        cmd.CommandTimeout = TimeSpan.FromMinutes(40);
        // Execution starts before the password is written, and the input stream is closed
        // afterwards so the command sees the end of input. The caller must call EndExecute and
        // dispose the command.
        var lauf = cmd.BeginExecute();
        using (var ein = cmd.CreateInputStream())
            if (!root) { var b = Encoding.UTF8.GetBytes(passwort + "\n"); ein.Write(b, 0, b.Length); }
        return (cmd, lauf);
    }

    /// <summary>
    /// Opens its own SFTP connection. The SSH client must already be connected for the checksum,
    /// and Dispose closes only the SFTP side.
    /// </summary>
    public sealed class Uebertragung : IDisposable
    {
        readonly SshClient ssh;
        readonly SftpClient sftp;
        readonly Action<string> log;

        public Uebertragung(SshClient ssh, ConnectionInfo info, Action<string> log)
        {
            this.ssh = ssh;
            this.log = log;
            sftp = new SftpClient(info);
            Verbinden(sftp, info);
        }

        /// <summary>Lädt hoch und prüft über sha256sum, dass die Datei ganz angekommen ist.</summary>
        public void Datei(Stream daten, string ziel, Action<long>? fortschritt)
        {
            // The stream must be seekable: it is hashed, rewound and then uploaded, overwriting an
            // existing file.
            daten.Position = 0;
            string soll;
            using (var sha = SHA256.Create())
                soll = Convert.ToHexString(sha.ComputeHash(daten)).ToLowerInvariant();
            daten.Position = 0;
            sftp.UploadFile(daten, ziel, true, n => fortschritt?.Invoke((long)n));
            // sha256sum prints the hash and then the path, so only the first field is compared. A
            // missing file or a failed command yields other text and throws.
            if (Lauf(ssh, "sha256sum " + Q(ziel)).Split(' ')[0] != soll)
                throw new Exception(Programm.T($"{ziel} ist nicht vollständig angekommen. Bitte noch einmal versuchen.",
                                               $"{ziel} did not arrive complete. Please try again."));
            log(Programm.T("Übertragen: ", "Uploaded: ") + ziel + " (" + daten.Length + " Bytes)");
        }

        public void Dispose()
        {
            try { sftp.Disconnect(); } catch { }
            sftp.Dispose();
        }
    }

    /// <summary>Server prüfen: System, Architektur, root oder sudo, vorhandene Version.</summary>
    public static object Testen(Zugang z)
    {
        string? fp = null;
        var info = Info(z);
        using var c = new SshClient(info);
        Verbinden(c, info, f => fp = f);

        // command -v prints nothing when apt-get is missing.
        if (Lauf(c, "command -v apt-get") == "")
            throw new Exception(Programm.T(
                "Auf diesem System fehlt apt-get. LANVEDOR Radio lässt sich so nur auf Debian, Ubuntu oder Raspberry Pi OS einrichten.",
                "This system has no apt-get. LANVEDOR Radio can only be set up this way on Debian, Ubuntu or Raspberry Pi OS."));
        var root = Lauf(c, "id -u") == "0";
        var sudo = false;
        if (!root)
        {
            // sudo is probed by running true with the given password; exit status 0 means root
            // rights through sudo work.
            var (cmd, lauf) = AlsRoot(c, "true", false, z.Passwort);
            using (cmd) { cmd.EndExecute(lauf); sudo = cmd.ExitStatus == 0; }
            if (!sudo)
                throw new Exception(Programm.T(
                    $"„{info.Username}“ ist nicht root und darf sudo nicht benutzen. Bitte als root oder mit einem Benutzer mit sudo-Recht anmelden.",
                    $"“{info.Username}” is not root and may not use sudo. Please sign in as root or as a user allowed to use sudo."));
        }
        // Reads the value between the quotes after GLXR_VERSION = ' in the installed lib.php. A
        // missing file gives empty output, so installiert becomes null.
        var version = Lauf(c, "sed -n \"s/.*GLXR_VERSION = '\\([^']*\\)'.*/\\1/p\" /var/www/lanvedor-radio/lib.php 2>/dev/null | head -1");
        var ergebnis = new
        {
            system = Lauf(c, ". /etc/os-release 2>/dev/null; echo \"$PRETTY_NAME\""),
            architektur = Lauf(c, "uname -m"),
            benutzer = info.Username,
            root, sudo,
            installiert = version.Length > 0 ? version : null,
            fingerabdruck = fp,
        };
        c.Disconnect();
        return ergebnis;
    }

    /// <summary>LANVEDOR Radio per install-linux.sh einrichten oder aktualisieren; gibt die Adresse zurück.</summary>
    public static async Task<string> Installieren(Zugang z, Action<string> log, Action<int, string> schritt)
    {
        string? url = null;
        await Task.Run(() =>
        {
            schritt(3, Programm.T("Verbinden", "Connecting"));
            var info = Info(z);
            using var c = new SshClient(info);
            Verbinden(c, info);
            var root = Lauf(c, "id -u") == "0";
            var tmp = Lauf(c, "mktemp -d /tmp/lanvedor-radio-setup-XXXXXXXX");    // nur für den Benutzer lesbar
            try
            {
                schritt(6, Programm.T("Dateien übertragen", "Uploading files"));
                using (var hoch = new Uebertragung(c, info, log))
                {
                    using (var skript = Programm.Ressource("install-linux.sh")!)
                        hoch.Datei(skript, tmp + "/install-linux.sh", null);
                    // Progress during the package upload runs from 6 to 16: half of the bytes
                    // gives 6 + 5 = 11. Math.Max avoids dividing by zero for an empty resource.
                    using (var paket = Programm.Ressource("paket.tgz")!)
                        hoch.Datei(paket, tmp + "/glxradio-server.tgz",
                            n => schritt(6 + (int)(n * 10 / Math.Max(1L, paket.Length)), Programm.T("Dateien übertragen", "Uploading files")));
                    // One KEY=value line per setting, each value quoted by Q. The domain is
                    // trimmed and lowercased, so ' RADIO ' becomes 'radio'.
                    var werte = $"PORT={Q(z.Port.ToString())}\nDOMAIN={Q((z.Domain ?? "").Trim().ToLowerInvariant())}\nSSL={Q((z.Ssl ?? "").Trim())}\n";
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(werte)))
                        hoch.Datei(ms, tmp + "/werte", null);
                    // Restricts the settings file to its owner after upload.
                    Lauf(c, "chmod 600 " + Q(tmp + "/werte"));
                }
                log(Programm.T("Dateien hochgeladen und geprüft.", "Files uploaded and verified."));

                var (cmd, lauf) = AlsRoot(c, "bash " + Q(tmp + "/install-linux.sh"), root, z.Passwort);
                using (cmd)
                {
                    using var ausgabe = new StreamReader(cmd.OutputStream, Encoding.UTF8);
                    // Progress starts at 18, and each line beginning with == adds 8, up to 96:
                    // after three such lines it stands at 42. The line, stripped of its = signs
                    // and spaces, becomes the step label.
                    var stand = 18;
                    for (string? zeile; (zeile = ausgabe.ReadLine()) != null;)
                    {
                        // The __URL__ line is kept, not logged; a later one replaces an earlier
                        // one.
                        if (zeile.StartsWith("__URL__")) { url = zeile.Substring(7).Trim(); continue; }
                        if (zeile.StartsWith("== ")) schritt(stand = Math.Min(96, stand + 8), zeile.Trim('=', ' '));
                        log(zeile);
                    }
                    // Waited for only after all output is read; a non-zero exit status then
                    // throws.
                    cmd.EndExecute(lauf);
                    if (cmd.ExitStatus != 0)
                        throw new Exception(Programm.T("Die Einrichtung auf dem Server ist fehlgeschlagen (siehe Protokoll oben).",
                                                       "Setup on the server failed (see log above)."));
                }
            }
            finally
            {
                // Clean-up also runs after a failure and swallows its own errors, so they never
                // replace the original exception.
                try
                {
                    if (c.IsConnected)
                    {
                        Lauf(c, "rm -rf " + Q(tmp));
                        c.Disconnect();
                    }
                }
                catch { }
            }
            // Reached only when the script succeeded.
            schritt(100, Programm.T("Fertig", "Done"));
        });
        if (!string.IsNullOrEmpty(url) && !url!.Contains("://:"))
            return url;
        var domain = (z.Domain ?? "").Trim().ToLowerInvariant();
        return domain.Length > 0 ? "http://" + domain + "/" : $"http://{z.Host!.Trim()}:{z.Port}/";
    }
}
