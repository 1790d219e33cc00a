using System.Diagnostics;
using Xunit;

namespace RalvaTec.Tests;

/// <summary>Linux per SSH, Webspace (SFTP, FTP) und Proxmox gegen die Test-Server von .ci/run auf 127.0.0.1.</summary>
public class FernTests
{
    const string Host = "127.0.0.1", Benutzer = "ralvatest", Passwort = "Geheim-123";
    static object Root(int sshPort = 2222) => new { host = Host, sshPort, benutzer = "root", schluessel = Umgebung.Schluessel };

    [Fact]
    public void SshTesten()
    {
        using var f = new Fenster();
        var d = f.Ok("sshTesten", Root());
        var system = File.ReadAllLines("/etc/os-release").First(z => z.StartsWith("PRETTY_NAME=")).Split('=')[1].Trim('"');
        Assert.Equal(system, (string)d["system"]!);
        Assert.True(d["root"]!.GetValue<bool>());
        Assert.StartsWith("SHA256:", (string)d["fingerabdruck"]!);

        d = f.Ok("sshTesten", new { host = Host, sshPort = 2222, benutzer = Benutzer, passwort = Passwort });
        Assert.False(d["root"]!.GetValue<bool>());
        Assert.True(d["sudo"]!.GetValue<bool>());
    }

    [Fact]
    public void SshTesten_Fehler()
    {
        using var f = new Fenster();
        Assert.Contains("abgelehnt", f.Fehler("sshTesten", new { host = Host, sshPort = 2222, benutzer = Benutzer, passwort = "falsch" }));
        Assert.Contains("darf sudo nicht", f.Fehler("sshTesten", new { host = Host, sshPort = 2222, benutzer = "ralvagast", passwort = "Gast-123" }));
        Assert.Contains("Adresse des Servers", f.Fehler("sshTesten", new { host = " " }));
        Assert.Contains("SSH-Schlüssel lässt sich nicht lesen", f.Fehler("sshTesten", new { host = Host, schluessel = "/etc/hostname" }));
        Assert.Contains("nicht erreichbar", f.Fehler("sshTesten", new { host = Host, sshPort = Umgebung.FreierPort(), benutzer = "root" }));
    }

    [Fact]
    public async Task Linux_Einrichten_und_Aktualisieren()
    {
        using var f = new Fenster();
        var port = Umgebung.FreierPort();
        var zugang = new { host = Host, sshPort = 2222, benutzer = Benutzer, passwort = Passwort, port };
        Assert.Equal($"http://10.77.0.1:{port}/", (string)f.Ok("linux", zugang)["adresse"]!);
        Assert.Contains("\"ok\":true", await Umgebung.Holen($"http://{Host}:{port}/status.php"));

        File.WriteAllText("/var/www/lanvedor-radio/daten/sender.json", "[]");
        File.WriteAllText("/var/www/lanvedor-radio/logos/standard.svg", "<svg>eigen</svg>");
        f.Ok("linux", zugang);
        Assert.Equal("[]", File.ReadAllText("/var/www/lanvedor-radio/daten/sender.json"));
        Assert.Equal("<svg>eigen</svg>", File.ReadAllText("/var/www/lanvedor-radio/logos/standard.svg"));
        Assert.Equal("4.2.0", (string)f.Ok("sshTesten", Root())["installiert"]!);
    }

    [Fact]
    public void WebTesten()
    {
        var ordner = "/home/ralvatest/ws-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Directory.CreateDirectory(ordner);
        File.WriteAllText(ordner + "/kunde.html", "");
        Umgebung.Befehl("chown -R ralvatest " + ordner);
        using var f = new Fenster();
        var d = f.Ok("webTesten", new { host = Host, port = 2222, benutzer = Benutzer, passwort = Passwort, ordner });
        Assert.Equal(ordner, (string)d["ordner"]!);
        Assert.Equal(1, d["anzahl"]!.GetValue<int>());
        Assert.Null(d["installiert"]);
        Assert.Equal(new[] { "kunde.html" }, d["fremd"]!.AsArray().Select(n => (string)n!));

        Assert.Contains("FTP-Anmeldung ging nicht", f.Fehler("webTesten", new { art = "ftp", host = Host, port = 2121, benutzer = Benutzer, passwort = "falsch" }));
        Assert.Contains("certificate", f.Fehler("webTesten", new { art = "ftp", host = Host, port = 2122, benutzer = Benutzer, passwort = Passwort }), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("In den Ordner /var/lib darf dieser Zugang nicht schreiben",
            f.Fehler("webTesten", new { host = Host, port = 2222, benutzer = Benutzer, passwort = Passwort, ordner = "/var/lib" }));
    }

    [Fact]
    public void Webspace_Hochladen_SFTP_und_FTP()
    {
        var ordner = "/home/ralvatest/ws-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var port = Umgebung.FreierPort();
        Directory.CreateDirectory(ordner);
        Umgebung.Befehl("chown ralvatest " + ordner);
        var php = Process.Start(new ProcessStartInfo("php", $"-S 127.0.0.1:{port} -t {ordner}") { UseShellExecute = false, RedirectStandardError = true });
        Thread.Sleep(1000);
        try
        {
            using var f = new Fenster();
            var d = f.Ok("webspace", new { host = Host, port = 2222, benutzer = Benutzer, schluessel = "", passwort = Passwort, ordner, domain = $"http://127.0.0.1:{port}" });
            Assert.Equal($"http://127.0.0.1:{port}/", (string)d["adresse"]!);
            Assert.Contains($"LANVEDOR Radio antwortet unter http://127.0.0.1:{port}", f.Log);

            var ftp = "/web-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var zugang = new { art = "ftp", host = Host, port = 2121, benutzer = Benutzer, passwort = Passwort, ordner = ftp };
            f.Ok("webspace", zugang);
            var ziel = Umgebung.Test + "/ftp" + ftp;
            Assert.True(File.Exists(ziel + "/status.php"));
            File.WriteAllText(ziel + "/daten/sender.json", "[]");
            File.WriteAllText(ziel + "/logos/standard.svg", "<svg>eigen</svg>");
            f.Ok("webspace", zugang);
            Assert.Equal("[]", File.ReadAllText(ziel + "/daten/sender.json"));
            Assert.Equal("<svg>eigen</svg>", File.ReadAllText(ziel + "/logos/standard.svg"));
        }
        finally { php.Kill(); }
    }

    [Fact]
    public void PveTesten_und_Fehler()
    {
        using var f = new Fenster();
        var d = f.Ok("pveTesten", Root(2223));
        Assert.StartsWith("pve-manager/", (string)d["version"]!);
        Assert.Equal("local-lvm", (string)d["speicher"]![0]!["name"]!);
        Assert.Equal(new[] { "local" }, d["vorlagen"]!.AsArray().Select(n => (string)n!));
        Assert.Contains("vmbr0", d["bruecken"]!.AsArray().Select(n => (string)n!));
        Assert.True(d["ctId"]!.GetValue<int>() >= 100);

        Assert.Contains("als root", f.Fehler("pveTesten", new { host = Host, sshPort = 2223, benutzer = Benutzer, passwort = Passwort }));
        Assert.Contains("kein Proxmox-Host", f.Fehler("pveTesten", Root(2222)));
        Assert.Contains("nur Buchstaben, Zahlen und Bindestriche", f.Fehler("proxmox", new { host = "nicht.erreichbar.example", name = "kein name" }));
    }

    [Fact]
    public async Task Proxmox_Anlegen_und_Aktualisieren()
    {
        using var f = new Fenster();
        var ctId = f.Ok("pveTesten", Root(2223))["ctId"]!.GetValue<int>();
        var port = Umgebung.FreierPort();
        var name = "radio-" + ctId;
        var plan = new { host = Host, sshPort = 2223, schluessel = Umgebung.Schluessel, ctId, name, port, ctPasswort = "Ct-123", aktualisieren = false };
        Assert.Equal($"http://10.77.0.1:{port}/", (string)f.Ok("proxmox", plan)["adresse"]!);
        Assert.Contains("\"ok\":true", await Umgebung.Holen($"http://{Host}:{port}/status.php"));
        Assert.Contains($"== Container {ctId} anlegen", f.Log);

        var d = f.Ok("pveTesten", Root(2223));
        Assert.Contains(name, d["namen"]!.AsArray().Select(n => (string)n!));
        Assert.Contains(d["lanvedor"]!.AsArray(), c => c!["id"]!.GetValue<int>() == ctId && (string)c["version"]! == "4.2.0");

        f.Ereignisse.Clear();
        f.Ok("proxmox", plan with { aktualisieren = true });
        Assert.Contains($"== Container {ctId} prüfen", f.Log);
        Assert.DoesNotContain("anlegen", f.Log);
        Assert.Contains("fehlgeschlagen", f.Fehler("proxmox", plan with { ctId = ctId + 50, aktualisieren = true }));
    }
}
