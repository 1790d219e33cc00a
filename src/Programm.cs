using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace RalvaTec;

/// <summary>
/// Einstieg: eine Datei, mehrere Starts (Einrichtung, --tray, --dienst, --entfernen, --oeffnen, --logos).
/// </summary>
internal static class Programm
{
    public static readonly bool Deutsch = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
    public static readonly string Version = typeof(Programm).Assembly.GetName().Version!.ToString(3);

    public static string T(string de, string en) => Deutsch ? de : en;

    /// <summary>Eingebettete Datei, null wenn es sie nicht gibt.</summary>
    public static Stream? Ressource(string name) => typeof(Programm).Assembly.GetManifestResourceStream(name);

    public static Icon Symbol()
    {
        using var s = Ressource("RalvaTec.ico")!;
        return new Icon(s);
    }

    /// <summary>Öffnet Adresse, Datei oder Ordner mit dem zuständigen Programm.</summary>
    public static void Oeffnen(string ziel)
    {
        // Mono öffnet mit UseShellExecute nichts; dort übernimmt das xdg-open.
        var start = Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + ziel + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(ziel) { UseShellExecute = true };
        try { Process.Start(start); }
        catch (Exception e) { Protokoll.Schreiben("Öffnen " + ziel + ": " + e.Message); }
    }

    /// <summary>
    /// Costura bindet die eingebetteten Bibliotheken ein, sobald Code dieser Datei läuft; unter mono-service
    /// wird Main vorher übersetzt, darum stehen die Starts in einer eigenen Methode.
    /// </summary>
    [STAThread]
    static void Main(string[] args) => Starten(args);

    static void Starten(string[] args)
    {
        // Der Dienst läuft ohne Oberfläche.
        if (args.FirstOrDefault() == "--dienst")
        {
            ServiceBase.Run(new Dienst());
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        switch (args.FirstOrDefault())
        {
            case "--tray": Tray.Starten(); break;
            case "--entfernen": Installieren.Entfernen(args.Contains("--still")); break;
            case "--oeffnen": Oeffnen(Konfig.Laden().Adresse); break;
            case "--logos":
                Directory.CreateDirectory(Konfig.Logoordner);
                Oeffnen(Konfig.Logoordner);
                break;
            default:
                // Die Einrichtung schreibt HKLM und ruft sc.exe und netsh auf: ohne Admin-Rechte neu, erhöht starten.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT
                    && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    try { Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = true, Verb = "runas" }); }
                    catch (Exception e) { Protokoll.Schreiben("Erhöhter Start: " + e.Message); }
                    return;
                }
                Application.Run(new SetupFenster());
                break;
        }
    }
}
