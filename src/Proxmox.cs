/*
 * Sets up the radio server on a Proxmox VE node over SSH, using SSH.NET and the node's own
 * command-line tools. Testen connects once and gathers everything the wizard needs to fill its
 * form: version, next free container ID, storages, bridges, existing installs, used names and
 * memory. Anlegen validates the plan, uploads two scripts, a shell-quoted values file and the
 * server package into a private temporary folder, then runs the container script. It streams that
 * script's output back as log lines, progress steps and result markers. Both methods take their
 * connection details from the same Plan, which SetupFenster deserializes from the page's JSON.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RalvaTec
{
    /// <summary>Einrichtung auf einem Proxmox-VE-Knoten per SSH – als root am Knoten.</summary>
    static class Proxmox
    {
        /// <summary>
        /// Builds the SSH login from the plan, falling back to root when the user name is blank or
        /// whitespace.
        /// </summary>
        static LinuxSsh.Zugang Zugang(Plan p) => new LinuxSsh.Zugang
        {
            Host = p.Host, SshPort = p.SshPort,
            Benutzer = string.IsNullOrWhiteSpace(p.Benutzer) ? "root" : p.Benutzer,
            Passwort = p.Passwort, Schluessel = p.Schluessel,
        };

        /// <summary>Knoten prüfen: pveversion, nächste freie ID, Speicher, Brücken, Vorlagen.</summary>
        public static object Testen(Plan p)
        {
            // Filled by the callback passed to Verbinden and returned to the page as
            // fingerabdruck.
            string fp = null;
            var info = LinuxSsh.Info(Zugang(p));
            using var c = new Renci.SshNet.SshClient(info);
            LinuxSsh.Verbinden(c, info, f => fp = f);
            string S(string b) => LinuxSsh.Lauf(c, b);

            // Compares the output of id -u with "0", so any non-root login is rejected before the
            // Proxmox tools are called.
            if (S("id -u") != "0")
                throw new Exception(Programm.T(
                    "Bitte als root am Proxmox-Host anmelden.",
                    "Please sign in as root on the Proxmox host."));

            // pveversion is used as the marker of a Proxmox host: with errors discarded, empty
            // output means the command does not exist here.
            var pve = S("pveversion 2>/dev/null | head -1");
            if (string.IsNullOrEmpty(pve))
                throw new Exception(Programm.T(
                    "Das ist kein Proxmox-Host (pveversion fehlt). Für einen normalen Linux-Rechner bitte „Linux-Server oder Raspberry Pi“ wählen.",
                    "This is not a Proxmox host. For a normal Linux machine choose “Linux server or Raspberry Pi”."));

            // If the output is not a number, the result falls back to container ID 100.
            var nextId = S("pvesh get /cluster/nextid 2>/dev/null");
            // Lists only active storages that can hold container root disks as name|type|free. The
            // sixth column is divided by 1048576 and truncated by %d, so 5242880 becomes 5. Rows
            // without exactly three fields are dropped, and an unparsable size becomes 0.
            var speicher = S("pvesm status -content rootdir 2>/dev/null | awk 'NR>1 && $3==\"active\" {printf \"%s|%s|%d\\n\", $1, $2, $6/1048576}'")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(z => z.Split('|')).Where(a => a.Length == 3)
                .Select(a => new { name = a[0], typ = a[1], freiGb = int.TryParse(a[2], out var m) ? m : 0 }).ToArray();
            // Names of active storages that accept container templates, with the header row
            // skipped.
            var vorlagen = S("pvesm status -content vztmpl 2>/dev/null | awk 'NR>1 && $3==\"active\" {print $1}'")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Only interfaces whose names start with vmbr are offered as bridges.
            var bruecken = S("ls /sys/class/net 2>/dev/null | grep -E '^vmbr'").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Vorhandene RalvaTec-Container: id|hostname|version
            var lanvedor = S("for c in $(pct list 2>/dev/null | awk 'NR>1 && $2==\"running\" {print $1}'); do v=$(pct exec $c -- sh -c \"sed -n \\\"s/.*GLXR_VERSION = '\\\\([^']*\\\\)'.*/\\\\1/p\\\" /var/www/lanvedor-radio/lib.php 2>/dev/null\" | head -1); [ -n \"$v\" ] && echo \"$c|$(pct config $c | sed -nE 's/^hostname: *//p')|$v\"; done 2>/dev/null")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(z => z.Split('|')).Where(a => a.Length == 3)
                .Select(a => new { id = int.TryParse(a[0], out var id) ? id : 0, name = a[1], version = a[2] }).ToArray();
            // Alle im Knoten belegten Namen: pct list (LXC) und qm list (QEMU).
            var belegt = S("pct list 2>/dev/null | awk 'NR>1 {print $NF}'; qm list 2>/dev/null | awk 'NR>1 {print $2}'")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // /proc/meminfo reports kB, so dividing by 1024 gives MiB. The output is
            // total|available, and the Length checks below cover missing fields.
            var speicherMiB = S("awk '/^MemTotal:/ {t=int($2/1024)} /^MemAvailable:/ {a=int($2/1024)} END {print t\"|\"a}' /proc/meminfo")
                .Split('|');
            // Disconnects explicitly before building the result; the using declaration still
            // disposes the client if any step above throws.
            c.Disconnect();
            return new
            {
                version = pve,
                ctId = int.TryParse(nextId, out var i) ? i : 100,
                speicher, vorlagen, bruecken, lanvedor,
                namen = belegt,
                ramGesamt = speicherMiB.Length > 0 ? speicherMiB[0] : "",
                ramFrei = speicherMiB.Length > 1 ? speicherMiB[1] : "",
                fingerabdruck = fp,
            };
        }

        /// <summary>
        /// Wraps a value in single quotes for bash, turning each embedded quote into '\'' so that
        /// it's becomes 'it'\''s'. Null becomes ''.
        /// </summary>
        static string Q(string s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";

        /// <summary>Einen LXC-Container anlegen und darin die Linux-Einrichtung ausführen.</summary>
        public static async Task<string> Anlegen(Plan p, Action<string> log, Action<int, string> schritt)
        {
            // The name must be 1 to 63 characters of letters, digits and hyphens, and must start
            // with a letter or digit.
            if (!System.Text.RegularExpressions.Regex.IsMatch(p.Name ?? "", "^[a-zA-Z0-9][a-zA-Z0-9-]{0,62}$"))
                throw new Exception(Programm.T(
                    "Der Name darf nur Buchstaben, Zahlen und Bindestriche enthalten.",
                    "The name may only contain letters, digits and hyphens."));
            // The domain is trimmed and lowercased before checking; an empty domain is allowed and
            // means the server is addressed by host and port.
            string domain = (p.Domain ?? "").Trim().ToLowerInvariant();
            if (domain.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(domain, @"^[a-z0-9.-]+$"))
                throw new Exception(Programm.T(
                    "Die Adresse (Subdomain) darf nur Buchstaben, Ziffern, Punkte und Bindestriche enthalten.",
                    "The address (subdomain) may only contain letters, digits, dots and hyphens."));

            // Set from the script's __IP__ and __URL__ markers inside the task, and read
            // afterwards to build the returned address.
            string ip = null, url = null;
            // All SSH work runs on a worker thread, so schritt and log are called off the UI
            // thread and SetupFenster.Senden marshals them.
            await Task.Run(() =>
            {
                schritt(3, Programm.T("Mit Proxmox verbinden", "Connecting to Proxmox"));
                var info = LinuxSsh.Info(Zugang(p));
                using var c = new Renci.SshNet.SshClient(info);
                LinuxSsh.Verbinden(c, info, null);

                // Arbeitsverzeichnis auf dem Knoten.
                var tmp = "/root/.lanvedor-radio-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                LinuxSsh.Lauf(c, "mkdir -p " + tmp + " && chmod 700 " + tmp);

                schritt(6, Programm.T("Dateien übertragen", "Uploading files"));
                try
                {
                    using var hoch = new LinuxSsh.Uebertragung(c, info, log);
                    // Normalizes CRLF to LF and writes UTF-8 without a BOM, so the shell reads
                    // clean lines. chmod 600 follows because the values file holds passwords.
                    void Datei(string name, string inhalt)
                    {
                        using var ms = new MemoryStream(new System.Text.UTF8Encoding(false).GetBytes(inhalt.Replace("\r\n", "\n")));
                        hoch.Datei(ms, tmp + "/" + name, null);
                        LinuxSsh.Lauf(c, "chmod 600 " + LinuxSsh.Q(tmp + "/" + name));
                    }
                    void Ressource(string res, string name)
                    {
                        using var s = Programm.Ressource(res); var kopie = new MemoryStream(); s.CopyTo(kopie);
                        hoch.Datei(kopie, tmp + "/" + name, null);
                    }

                    Ressource("proxmox-ct.sh", "proxmox-ct.sh");
                    Ressource("install-linux.sh", "install-linux.sh");
                    // Each setting becomes one KEY='value' line. Invariant culture keeps numbers
                    // free of locale separators, and the update flag is written as 1 or 0.
                    var werte = new StringBuilder();
                    void W(string k, object v) => werte.Append(k).Append('=').Append(Q(Convert.ToString(v, CultureInfo.InvariantCulture))).Append('\n');
                    W("CTID", p.CtId); W("NAME", p.Name);
                    W("KERNE", p.Kerne); W("RAM", p.Ram); W("PLATTE", p.Platte);
                    W("SPEICHER", p.Speicher); W("VORLAGEN_SPEICHER", p.VorlagenSpeicher);
                    W("BRUECKE", p.Bruecke); W("IP_ART", p.IpArt); W("IP", p.Ip); W("GATEWAY", p.Gateway);
                    W("CT_PASSWORT", p.CtPasswort); W("PORT", p.Port);
                    W("DOMAIN", domain); W("SSL", (p.Ssl ?? "").Trim()); W("AKTUALISIEREN", p.Aktualisieren ? 1 : 0);
                    Datei("werte", werte.ToString());

                    using (var paket = Programm.Ressource("paket.tgz"))
                    {
                        // Progress during the package upload runs from 6 to 16. With laenge 1000
                        // and n 500, the step is 6 + 500*10/1000 = 11. Math.Max avoids division by
                        // zero for an empty package.
                        var laenge = paket.Length;
                        hoch.Datei(paket, tmp + "/glxradio-server.tgz",
                            n => schritt(6 + (int)(n * 10 / Math.Max(1L, laenge)), Programm.T("Dateien übertragen", "Uploading files")));
                    }
                    log(Programm.T("Dateien hochgeladen und geprüft.", "Files uploaded and verified."));
                    schritt(18, p.Aktualisieren ? Programm.T("LANVEDOR Radio aktualisieren", "Updating LANVEDOR Radio") : Programm.T("Container anlegen", "Creating container"));

                    // Merges stderr into stdout and appends __ENDE__ with the exit status as the
                    // last line, because the loop reads only the output stream. The command may
                    // run for up to 40 minutes.
                    using var cmd = c.CreateCommand("bash " + tmp + "/proxmox-ct.sh 2>&1; echo \"__ENDE__$?\"");
                    cmd.CommandTimeout = TimeSpan.FromMinutes(40);
                    var ausfuehrung = cmd.BeginExecute();
                    using var ausgabe = new StreamReader(cmd.OutputStream, Encoding.UTF8);
                    var fertig = -1;
                    var fortschritt = 18;
                    // Keeps reading until the command has finished and the stream is drained. A
                    // null line means no data yet, so the loop sleeps 150 ms instead of spinning.
                    while (!ausfuehrung.IsCompleted || !ausgabe.EndOfStream)
                    {
                        var z = ausgabe.ReadLine();
                        if (z == null) { System.Threading.Thread.Sleep(150); continue; }
                        // Marker lines are consumed rather than logged: __ENDE__ carries the exit
                        // code, __IP__ the container address and __URL__ a finished address.
                        if (z.StartsWith("__ENDE__")) int.TryParse(z[8..], out fertig);
                        else if (z.StartsWith("__IP__")) ip = z[6..].Trim();
                        else if (z.StartsWith("__URL__")) url = z[7..].Trim();
                        else
                        {
                            // Each script heading starting with "== " advances progress by 6,
                            // capped at 96, so 18 rises through 24, 30 and so on. The heading
                            // text, with surrounding = and spaces removed, becomes the step label.
                            if (z.StartsWith("== "))
                            {
                                fortschritt = Math.Min(96, fortschritt + 6);
                                schritt(fortschritt, z.Trim('=', ' '));
                            }
                            log(z);
                        }
                    }
                    cmd.EndExecute(ausfuehrung);
                    // fertig stays -1 if the end marker never arrived, so a cut-off run counts as
                    // a failure just like a non-zero exit.
                    if (fertig != 0)
                        throw new Exception(Programm.T(
                            "Die Einrichtung auf Proxmox ist fehlgeschlagen (siehe Protokoll oben).",
                            "Setup on Proxmox failed (see log above)."));
                }
                finally
                {
                    // Cleanup errors are swallowed so they cannot replace the exception that is
                    // already propagating from the try block.
                    try
                    {
                        if (c.IsConnected)
                        {
                            LinuxSsh.Lauf(c, "rm -rf " + tmp);
                            c.Disconnect();
                        }
                    }
                    catch
                    {
                    }
                }
                // Reached only when the try block succeeded; a failure skips the 100% step and
                // rethrows to the caller.
                schritt(100, Programm.T("Fertig", "Done"));
            });
            if (!string.IsNullOrEmpty(url) && !url.Contains("://:"))
                return url;

            var host = !string.IsNullOrEmpty(ip) ? ip : p.IpArt == "fest" ? p.Ip.Split('/')[0] : p.Host;
            return domain.Length > 0 ? "http://" + domain + "/" : $"http://{host}:{p.Port}/";
        }

        /// <summary>
        /// Settings bound from the wizard's JSON; the initializers supply the values used when a
        /// key is absent.
        /// </summary>
        public sealed class Plan
        {
            public string Host { get; set; }
            public int CtId { get; set; }
            public bool Aktualisieren { get; set; }
            public int SshPort { get; set; } = 22;
            public string Benutzer { get; set; } = "root";
            public string Passwort { get; set; } = "";
            public string Schluessel { get; set; } = "";
            public string Name { get; set; } = "lanvedor-radio";
            public int Kerne { get; set; } = 1;
            public int Ram { get; set; } = 512;
            public int Platte { get; set; } = 4;
            public string Speicher { get; set; } = "local-lvm";
            public string VorlagenSpeicher { get; set; } = "local";
            public string Bruecke { get; set; } = "vmbr0";
            public string IpArt { get; set; } = "dhcp";
            public string Ip { get; set; } = "";
            public string Gateway { get; set; } = "";
            public string CtPasswort { get; set; } = "";
            public int Port { get; set; } = 8425;
            public string Domain { get; set; } = "";
            public string Ssl { get; set; } = "";
        }
    }
}
