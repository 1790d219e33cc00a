using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace RalvaTec;

/// <summary>
/// Einstellungen der Installation (einrichtung.json im Installationsordner) und die festen Ordner.
/// </summary>
internal sealed class Konfig
{
    public static string Basisordner => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalvaTec");
    public static string Datenordner => Path.Combine(Basisordner, "daten");
    public static string Logoordner => Path.Combine(Basisordner, "logos");
    public static string Programmordner => Path.GetDirectoryName(Environment.ProcessPath)!;
    public static string StandardOrdner => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RalvaTec");

    public string Modus { get; set; } = "anmeldung";    // anmeldung | dienst
    public int Port { get; set; } = 8425;
    [JsonIgnore] public string Ordner { get; set; } = "";
    public string? Version { get; set; }
    public string Aussen { get; set; } = "";
    [JsonIgnore] public string Adresse => $"http://localhost:{Port}/";

    public void Speichern() =>
        File.WriteAllText(Path.Combine(Ordner, "einrichtung.json"), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Die Einstellungen in diesem Ordner, null wenn dort keine sind.</summary>
    public static Konfig? Laden(string ordner)
    {
        var datei = Path.Combine(ordner, "einrichtung.json");
        if (!File.Exists(datei)) return null;
        var k = JsonSerializer.Deserialize<Konfig>(File.ReadAllText(datei))!;
        k.Ordner = ordner;
        return k;
    }

    /// <summary>Die Einstellungen neben dem Programm, sonst die Vorgaben.</summary>
    public static Konfig Laden() => Laden(Programmordner) ?? new Konfig { Ordner = Programmordner };

    /// <summary>Ordner der bestehenden Installation (laut Deinstallations-Eintrag), null wenn keine da ist.</summary>
    public static string? InstallierterOrdner()
    {
        using var u = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RalvaTec");
        return u?.GetValue("InstallLocation") is string o && File.Exists(Path.Combine(o, "einrichtung.json")) ? o : null;
    }
}
