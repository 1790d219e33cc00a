/*
 * xUnit tests that install the program on this machine once and then check the result: the tray
 * menu, the HTTP server with CGI, logos and blocked paths, restarts and start errors of Lauf,
 * service mode, the open and logos commands, and uninstalling. Installation is a collection
 * fixture, so every test in DieserPcTests shares its folder, port and tray process, and the tests
 * run one after another. Umgebung and Fenster supply folders, ports, processes and the setup
 * window. The tray is driven through xdotool mouse and key commands and through its stdin and
 * stdout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace RalvaTec.Tests;

/// <summary>Einrichtung auf diesem PC (Anmeldung); der Tray-Start aus dem Installationsordner beendet das Warten.</summary>
public sealed class Installation : IDisposable
{
    /// <summary>
    /// A new folder and a free port for this installation only.
    /// </summary>
    public readonly string Ordner = Umgebung.NeuerOrdner();
    public readonly int Port = Umgebung.FreierPort();
    public readonly JsonNode Antwort, Info;
    public readonly string Log, RunEintrag;
    public Process? Tray;

    public Installation()
    {
        using var f = new Fenster();
        Antwort = f.Ok("windows", new { ordner = Ordner, port = Port, modus = "anmeldung" }, e =>
        {
            // Tray is checked so that the tray process starts only once, even if step 94 is
            // reported again.
            if (Tray == null && Fenster.Schritt(e) == 94) Tray = Umgebung.Mono(Path.Combine(Ordner, "RalvaTec.exe"), "--tray");
        });
        Log = f.Log;
        Info = f.Ok("info");
        // The autostart entry as stored in the Run registry values file, where quotes appear as
        // &quot;.
        RunEintrag = File.ReadAllText(Umgebung.Registry + "run/values.xml");
    }

    public string Adresse => $"http://localhost:{Port}/";

    public void Dispose()
    {
        // Runs after the last test of the collection.
        try { Tray?.Kill(); } catch { }
    }
}

[CollectionDefinition("Dieser PC")]
public class DieserPc : ICollectionFixture<Installation> { }

[Collection("Dieser PC")]
public class DieserPcTests(Installation i)
{
    [Fact]
    public void Windows_Einrichten()
    {
        Assert.Equal(i.Adresse, (string)i.Antwort["adresse"]!);
        Assert.Contains($"http://10.77.0.1:{i.Port}/", i.Antwort["adressen"]!.AsArray().Select(a => (string)a!));
        Assert.Contains("LANVEDOR Radio läuft.", i.Log);
        Assert.Contains("netsh:", i.Log);
        Assert.Equal(i.Port, Konfig.Laden(i.Ordner)!.Port);
        Assert.Contains("cgi.force_redirect=1", File.ReadAllText(Path.Combine(i.Ordner, "php", "php.ini")));
        Assert.True(File.Exists(Path.Combine(i.Ordner, "web", "status.php")));
        // The installed version is the first three parts of this assembly's version.
        Assert.Equal(typeof(Programm).Assembly.GetName().Version!.ToString(3), (string)i.Info["installiert"]!);
        Assert.Contains(Path.Combine(i.Ordner, "RalvaTec.exe") + "&quot; --tray", i.RunEintrag);
    }

    [Fact]
    public async Task Tray_Server_mit_PHP()
    {
        Assert.Contains("\"ok\":true", await Umgebung.Holen(i.Adresse + "status.php"));
        Assert.Contains("LANVEDOR Radio 4.2.0", await Umgebung.Holen(i.Adresse));
    }

    /// <summary>Beantwortet die Rückfrage (ein Fenster namens RalvaTec) mit Nein.</summary>
    const string Nein = "xdotool search --sync --name '^RalvaTec$' windowfocus --sync; xdotool key Escape";

    [Fact]
    public async Task Tray_Menue()
    {
        // Right-clicks 13 pixels in from the top right corner, where the tray icon sits, then
        // moves down runter entries. Entry 1 opens the address, 3 restarts, 4 opens the logo
        // folder, 5 the log, 6 the setup window, and 7 quits.
        static void Waehlen(int runter) => Umgebung.Befehl("x=$(xdotool getdisplaygeometry | cut -d' ' -f1); xdotool mousemove $((x - 13)) 13 click 3; " +
            $"sleep 1; for i in $(seq {runter}); do xdotool key Down; done; xdotool key Return");
        // Counts the log lines Lauf.Start writes for this port and folder; each successful restart
        // adds one.
        int Starts() => File.ReadAllLines(Protokoll.Datei).Count(z => z.EndsWith($"Server auf Port {i.Port}: {i.Ordner}/web"));

        Waehlen(1);
        Umgebung.Geoeffnet(i.Adresse);
        Waehlen(4);
        Umgebung.Geoeffnet(Konfig.Logoordner);
        Waehlen(5);
        Umgebung.Geoeffnet(Protokoll.Datei);

        // The read starts before the menu entry is chosen, so the line printed by the window's
        // Navigate is not missed.
        var zeile = i.Tray!.StandardOutput.ReadLineAsync();
        Waehlen(6);
        Assert.True(zeile.Wait(30000));
        Assert.StartsWith("200 https://setup.lanvedor-radio/index.html", zeile.Result);
        // A line starting with { reaches the setup page as a web message.
        i.Tray.StandardInput.WriteLine("{\"id\":1,\"m\":\"beenden\"}");

        var vorher = Starts();
        Waehlen(3);
        Thread.Sleep(2000);
        Assert.Equal(vorher + 1, Starts());
        Assert.Contains("\"ok\":true", await Umgebung.Holen(i.Adresse + "status.php"));

        Waehlen(7);
        Umgebung.Befehl(Nein);
        // Answering No to the quit prompt leaves the tray running, so it must not exit within two
        // seconds.
        Assert.False(i.Tray.WaitForExit(2000));
    }

    [Fact]
    public async Task Server_CGI()
    {
        // The probe script echoes CGI variables and the posted field, and sets a status, a custom
        // header and a content type. When weiter is given, it sends only a Location.
        File.WriteAllText(Path.Combine(i.Ordner, "web", "probe.php"),
            "<?php if (isset($_GET['weiter'])) { header('Location: /ziel'); exit; }\n" +
            "http_response_code(418); header('X-Probe: ja'); header('Content-Type: text/plain');\n" +
            "foreach (['REQUEST_METHOD', 'QUERY_STRING', 'SCRIPT_NAME', 'GLXR_DATEN', 'HTTP_X_TEST'] as $n) echo $n, '=', $_SERVER[$n] ?? '', \"\\n\";\n" +
            "echo 'a=', $_POST['a'] ?? '', \"\\n\";");
        // Redirects are not followed, so the 302 and its Location can be checked.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var anfrage = new HttpRequestMessage(HttpMethod.Post, i.Adresse + "probe.php?x=1")
        { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["a"] = "Radio Eins" }) };
        anfrage.Headers.Add("X-Test", "kopf");
        var a = await http.SendAsync(anfrage);
        Assert.Equal(418, (int)a.StatusCode);
        Assert.Equal("ja", a.Headers.GetValues("X-Probe").Single());
        Assert.Equal("text/plain", a.Content.Headers.ContentType!.MediaType);
        Assert.Equal("REQUEST_METHOD=POST\nQUERY_STRING=x=1\nSCRIPT_NAME=/probe.php\nGLXR_DATEN=/usr/share/RalvaTec/daten\nHTTP_X_TEST=kopf\na=Radio Eins\n",
            await a.Content.ReadAsStringAsync());

        var weiter = await http.GetAsync(i.Adresse + "probe.php?weiter=1");
        Assert.Equal(HttpStatusCode.Found, weiter.StatusCode);
        Assert.Equal("/ziel", weiter.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Server_Dateien_Logos_und_verbotene_Pfade()
    {
        Directory.CreateDirectory(Konfig.Logoordner);
        File.WriteAllText(Path.Combine(Konfig.Logoordner, "eigen.svg"), "<svg>eigen</svg>");
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var logo = await http.GetAsync(i.Adresse + "logos/eigen.svg");
        Assert.Equal("image/svg+xml", logo.Content.Headers.ContentType!.MediaType);
        Assert.Equal("<svg>eigen</svg>", await logo.Content.ReadAsStringAsync());
        // Not in the custom folder, so it is served from the bundled logos under web.
        Assert.Contains("circle", await http.GetStringAsync(i.Adresse + "logos/standard.svg"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(i.Adresse + "fehlt.txt")).StatusCode);
        Assert.Equal("/daten/", (await http.GetAsync(i.Adresse + "daten")).Headers.Location!.OriginalString);

        // Sent over raw TCP so that the client does not normalize the dots. No variant may answer
        // 200 or return the setup file's content.
        foreach (var pfad in new[] { "/../einrichtung.json", "/%2e%2e/einrichtung.json", "/logos/..%2f..%2feinrichtung.json" })
        {
            using var tcp = new TcpClient("127.0.0.1", i.Port);
            var s = tcp.GetStream();
            var b = Encoding.ASCII.GetBytes($"GET {pfad} HTTP/1.0\r\nHost: localhost\r\n\r\n");
            s.Write(b, 0, b.Length);
            var antwort = new StreamReader(s).ReadToEnd();
            Assert.DoesNotContain(" 200 ", antwort.Split('\n')[0]);
            Assert.DoesNotContain("Modus", antwort);
        }
    }

    [Fact]
    public async Task Server_Neustart_Stop_und_Meldungen()
    {
        var k = new Konfig { Ordner = i.Ordner, Port = Umgebung.FreierPort() };
        var lauf = new Lauf(k);
        lauf.Start();
        // The restart must bind the port again after Stop has released it.
        lauf.NeuStarten();
        Assert.Contains("\"ok\":true", await Umgebung.Holen(k.Adresse + "status.php"));

        string? meldung = null;
        var zweiter = new Lauf(k);
        zweiter.Meldung += m => meldung = m;
        // Same port as the running server, so Start fails and reports the port.
        zweiter.Start();
        Assert.Contains(k.Port.ToString(), meldung);

        lauf.Stop();
        await Assert.ThrowsAnyAsync<Exception>(() => Umgebung.Holen(k.Adresse + "status.php"));

        // No php folder here, so the PHP check fires before the port is tried.
        var ohnePhp = new Lauf(new Konfig { Ordner = Umgebung.NeuerOrdner(), Port = k.Port });
        ohnePhp.Meldung += m => meldung = m;
        ohnePhp.Start();
        Assert.Contains("php-cgi.exe", meldung);
    }

    [Fact]
    public async Task Dienst_Einrichten_und_Starten()
    {
        var ordner = Umgebung.NeuerOrdner();
        var port = Umgebung.FreierPort();
        var sperre = Path.Combine(ordner, "dienst.lock");
        using (var f = new Fenster())
        {
            f.Ok("windows", new { ordner, port, modus = "dienst" }, e =>
            {
                if (Fenster.Schritt(e) == 94)
                    Umgebung.Starten("mono-service", $"-l:{sperre} -d:{ordner} {ordner}/RalvaTec.exe --dienst");
            });
            Assert.Contains("sc.exe:", f.Log);
            Assert.Contains("LANVEDOR Radio läuft.", f.Log);
        }
        Assert.Contains("\"dienst\"", File.ReadAllText(Path.Combine(ordner, "einrichtung.json")));
        Assert.Contains("\"schreibbar\":true", await Umgebung.Holen($"http://localhost:{port}/status.php"));
        Umgebung.Befehl($"kill $(cat {sperre})");
        Thread.Sleep(2000);
        await Assert.ThrowsAnyAsync<Exception>(() => Umgebung.Holen($"http://localhost:{port}/status.php"));
    }

    [Fact]
    public void Oeffnen_und_Logos()
    {
        Umgebung.Mono(Path.Combine(i.Ordner, "RalvaTec.exe"), "--oeffnen").WaitForExit();
        Umgebung.Geoeffnet(i.Adresse);
        // Deleted first so the test shows that --logos creates the folder.
        if (Directory.Exists(Konfig.Logoordner)) Directory.Delete(Konfig.Logoordner, true);
        Umgebung.Mono(Path.Combine(i.Ordner, "RalvaTec.exe"), "--logos").WaitForExit();
        Umgebung.Geoeffnet(Konfig.Logoordner);
        Assert.True(Directory.Exists(Konfig.Logoordner));
    }

    [Fact]
    public void Entfernen()
    {
        // A local endpoint records the method, the path and the module key header of the first
        // request that uninstalling sends.
        var cloud = new HttpListener();
        var port = Umgebung.FreierPort();
        cloud.Prefixes.Add($"http://127.0.0.1:{port}/");
        cloud.Start();
        var anfrage = cloud.GetContextAsync().ContinueWith(t =>
        {
            var q = t.Result.Request;
            t.Result.Response.Close();
            return $"{q.HttpMethod} {q.Url.AbsolutePath} {q.Headers["X-LANVEDOR-Modul-Schluessel"]}";
        });
        var datei = Path.Combine(Konfig.Datenordner, "cloud.json");
        File.WriteAllText(datei, $"{{\"basis\":\"http://127.0.0.1:{port}/\",\"modul_schluessel\":\"mod-123\"}}");
        // Entfernt wird eine Kopie der Einrichtung, so bleibt der Ordner der anderen Tests.
        var ordner = Umgebung.NeuerOrdner();
        Umgebung.Befehl($"cp -a {i.Ordner}/. {ordner}");
        using (var u = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RalvaTec"))
            u.SetValue("InstallLocation", ordner);
        var exe = Path.Combine(ordner, "RalvaTec.exe");

        // Mit Rückfrage, die mit Nein beantwortet wird: nichts geschieht.
        var frage = Umgebung.Mono(exe, "--entfernen");
        // Answering No must end the process without removing anything.
        Umgebung.Befehl(Nein);
        Assert.True(frage.WaitForExit(20000));
        Assert.True(File.Exists(datei));
        Assert.True(Directory.Exists(Umgebung.Registry + "uninstall/ralvatec"));

        // --still skips the prompt. The module link is then deleted at the recorded endpoint,
        // cloud.json is removed while the data folder stays, and the uninstall and Run entries go.
        var still = Umgebung.Mono(exe, "--entfernen --still");
        Assert.True(still.WaitForExit(60000));
        Assert.Equal(0, still.ExitCode);
        Assert.True(anfrage.Wait(1000));
        Assert.Equal("DELETE /api/kern/verknuepfen mod-123", anfrage.Result);
        cloud.Stop();
        Assert.False(File.Exists(datei));
        Assert.True(Directory.Exists(Konfig.Datenordner));
        Assert.False(Directory.Exists(Umgebung.Registry + "uninstall/ralvatec"));
        Assert.DoesNotContain("RalvaTec", File.ReadAllText(Umgebung.Registry + "run/values.xml"));
        // The copied install folder is checked only after a wait, once the process has exited.
        Thread.Sleep(5000);
        Assert.False(Directory.Exists(ordner));
    }
}
