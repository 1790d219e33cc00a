using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RalvaTec.Tests;

/// <summary>Das Einrichtungsfenster: Seite, info, Port, Dialoge, Öffnen und Beenden.</summary>
public class FensterTests
{
    [Fact]
    public void Seite_und_Info_auch_als_einzelne_Datei()
    {
        var ordner = Umgebung.NeuerOrdner();
        File.Copy(Umgebung.Exe, Path.Combine(ordner, "RalvaTec.exe"));
        using var f = new Fenster(Path.Combine(ordner, "RalvaTec.exe"));
        var teile = f.Seite.Split(' ');
        Assert.Equal(new[] { "200", "https://setup.lanvedor-radio/index.html", "text/html;" }, teile.Take(3));
        Assert.True(long.Parse(teile.Last()) > 5000);

        var d = f.Ok("info");
        Assert.Equal(typeof(Programm).Assembly.GetName().Version!.ToString(3), (string)d["version"]!);
        Assert.Equal("de", (string)d["sprache"]!);
        Assert.Equal("/usr/share/RalvaTec/daten", (string)d["datenOrdner"]!);
        var adressen = d["adressen"]!.AsArray().Select(a => (string)a!).ToArray();
        Assert.Contains("10.77.0.1", adressen);
        Assert.DoesNotContain("127.0.0.1", adressen);
    }

    [Fact]
    public void Unbekannte_und_kaputte_Nachrichten()
    {
        using var f = new Fenster();
        Assert.Equal("Unbekannt: gibtsnicht", f.Fehler("gibtsnicht"));
        f.Schreiben("{kaputt");
        var d = f.Rufen("portPruefen", new { port = 1 });
        Assert.Equal(2, d["id"]!.GetValue<int>());
    }

    [Fact]
    public void PortPruefen()
    {
        using var f = new Fenster();
        var belegt = new TcpListener(IPAddress.Loopback, 0);
        belegt.Start();
        var port = ((IPEndPoint)belegt.LocalEndpoint).Port;
        Assert.False(f.Ok("portPruefen", new { port })["frei"]!.GetValue<bool>());
        belegt.Stop();
        Assert.True(f.Ok("portPruefen", new { port })["frei"]!.GetValue<bool>());
    }

    [Fact]
    public void Ordner_und_Schluessel_waehlen()
    {
        using var f = new Fenster();
        var ordner = Umgebung.NeuerOrdner();
        new Thread(() => Umgebung.Befehl("xdotool search --sync --name 'Browse For Folder' windowfocus --sync; xdotool key Return")).Start();
        Assert.Equal(ordner, (string)f.Ok("ordnerWaehlen", new { start = ordner })["pfad"]!);

        new Thread(() => Umgebung.Befehl("xdotool search --sync --name 'SSH-Schl' windowfocus --sync; " +
            $"xdotool type --delay 30 {Umgebung.Schluessel}; xdotool key Return")).Start();
        Assert.Equal(Umgebung.Schluessel, (string)f.Ok("dateiWaehlen")["pfad"]!);
    }

    [Fact]
    public void Oeffnen_Links_Protokoll_Anleitung_Beenden()
    {
        using var f = new Fenster();
        f.Ok("oeffnen", new { url = "http://radio.example/" });
        Umgebung.Geoeffnet("http://radio.example/");
        f.Schreiben("https://link.example/hilfe");
        Umgebung.Geoeffnet("https://link.example/hilfe");
        f.Ok("protokoll");
        Umgebung.Geoeffnet("/usr/share/RalvaTec/RalvaTec.log");
        f.Ok("anleitung");
        Umgebung.Geoeffnet("https://hersteller.example/produkt/radio-server/");
        f.Ok("beenden");
        Assert.True(f.Beendet(10000));
    }
}
