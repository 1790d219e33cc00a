/*
 * Shows a tray icon with a context menu for LANVEDOR Radio and keeps it current until the user
 * quits. A named mutex allows only one tray per session; a second start just opens the configured
 * address. Outside service mode the server runs in this process through a Lauf object, which is
 * stopped once the message loop ends. In service mode the Windows service "RalvaTec" is read
 * through ServiceController and controlled through an elevated cmd. A WinForms timer calls Pruefen
 * every five seconds to update the status line, the tooltip and the service button, using static
 * fields that Starten sets first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace RalvaTec;

/// <summary>
/// Symbol im System-Tray (Infobereich) – zeigt bei jedem Start, dass LANVEDOR Radio läuft,
/// und bietet Öffnen, Neu starten, Beenden.
/// Im Dienst-Modus steuert es den Windows-Dienst (start/stop/restart).
/// </summary>
internal static class Tray
{
    static NotifyIcon? symbol;
    static Lauf? lauf;
    static Konfig k = null!;
    static ToolStripMenuItem? statusZeile, startStop;
    static bool zuletztOk, ersteMeldung = true;
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(4) };

    public static void Starten()
    {
        // The mutex is created already owned. `neu` is false when another process holds the name,
        // and the using keeps it held until Application.Run returns.
        using var mutex = new Mutex(true, "RalvaTecTray", out bool neu);
        if (!neu) { Programm.Oeffnen(Konfig.Laden().Adresse); return; }

        // k must be set before any menu handler or Pruefen runs, because all of them read it.
        k = Konfig.Laden();
        if (k.Modus != "dienst")        // im Dienst-Modus läuft hier kein eigener Server
        {
            lauf = new Lauf(k);
            // Warnings from Lauf are shown as balloons, but Hinweis returns silently while symbol
            // is still null, so messages raised before the icon exists are dropped.
            lauf.Meldung += m => Hinweis(m, ToolTipIcon.Warning);
            lauf.Start();
        }

        var menu = new ContextMenuStrip();
        var oeffnen = menu.Items.Add(Programm.T("LANVEDOR Radio öffnen", "Open LANVEDOR Radio"));
        oeffnen.Font = new Font(menu.Font, FontStyle.Bold);
        oeffnen.Click += (_, _) => Programm.Oeffnen(k.Adresse);

        statusZeile = new ToolStripMenuItem(Programm.T("Status wird geprüft …", "Checking status …")) { Enabled = false };
        menu.Items.Add(statusZeile);
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(Programm.T("Neu starten", "Restart")).Click += (_, _) => NeuStarten();

        // Dienst-Modus: Dienst anhalten / starten
        if (k.Modus == "dienst")
        {
            // startStop exists only in service mode; Pruefen dereferences it only under the same
            // mode check.
            startStop = new ToolStripMenuItem(Programm.T("Dienst anhalten", "Stop service"));
            startStop.Click += (_, _) => DienstUmschalten();
            menu.Items.Add(startStop);
        }

        menu.Items.Add(Programm.T("Sender-Logos", "Station logos")).Click += (_, _) =>
        { Directory.CreateDirectory(Konfig.Logoordner); Programm.Oeffnen(Konfig.Logoordner); };
        menu.Items.Add(Programm.T("Protokoll anzeigen", "Show log")).Click += (_, _) => Programm.Oeffnen(Protokoll.Datei);
        menu.Items.Add(Programm.T("Einrichtung / Aktualisieren", "Setup / Update")).Click += (_, _) =>
        {
            // Starts a new process of the running executable without arguments; start failures are
            // swallowed.
            try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true }); }
            catch { }
        };
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(k.Modus == "dienst" ? Programm.T("Symbol ausblenden (Dienst läuft weiter)", "Hide icon (service keeps running)") : Programm.T("LANVEDOR Radio beenden", "Quit LANVEDOR Radio")).Click += (_, _) => Beenden();

        symbol = new NotifyIcon
        {
            Icon = Programm.Symbol(),
            Text = "RalvaTec",
            ContextMenuStrip = menu,
            Visible = true
        };
        symbol.DoubleClick += (_, _) => Programm.Oeffnen(k.Adresse);

        // Status alle 5 Sekunden prüfen
        var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        // Ticks run on the UI thread, so Pruefen can update menu items directly. The 4-second HTTP
        // timeout keeps a check shorter than the 5-second interval.
        timer.Tick += async (_, _) => await Pruefen();
        timer.Start();
        // The first check runs at once, so the status line does not wait five seconds.
        _ = Pruefen();

        // Runs a message loop without a main form until Beenden calls Application.Exit. The icon
        // is then hidden and the in-process server stopped.
        Application.Run();
        symbol.Visible = false;
        lauf?.Stop();
    }

    static async Task Pruefen()
    {
        bool ok;
        // The status URL is built by plain concatenation, so Adresse must end with a slash.
        // Timeouts and connection errors count as not reachable.
        try { ok = (await http.GetAsync(k.Adresse + "status.php")).IsSuccessStatusCode; }
        catch { ok = false; }

        bool dienstAus = false;
        if (k.Modus == "dienst")
        {
            try
            {
                using var sc = new ServiceController("RalvaTec");
                // Only Stopped counts as off; pending states keep the "Stop service" label.
                dienstAus = sc.Status == ServiceControllerStatus.Stopped;
                startStop!.Text = dienstAus ? Programm.T("Dienst starten", "Start service") : Programm.T("Dienst anhalten", "Stop service");
            }
            catch { }
        }

        // There are three states: reachable, unreachable with the service stopped, and otherwise
        // "starting".
        statusZeile!.Text = ok ? "● " + Programm.T("Läuft: ", "Running: ") + k.Adresse
            : dienstAus ? "○ " + Programm.T("Dienst angehalten", "Service stopped")
            : "○ " + Programm.T("Startet …", "Starting …");
        symbol!.Text = "RalvaTec – " + (ok ? Programm.T("läuft", "running") : Programm.T("nicht erreichbar", "not reachable"));
        // The balloon appears once per session, on the first change to reachable. For example, if
        // the first check fails and the second succeeds, it shows; a later outage and recovery
        // stays silent because ersteMeldung is false.
        if (ok && !zuletztOk && ersteMeldung) { Hinweis(Programm.T("LANVEDOR Radio läuft: ", "LANVEDOR Radio is running: ") + k.Adresse, ToolTipIcon.Info); ersteMeldung = false; }
        zuletztOk = ok;
    }

    static void Hinweis(string text, ToolTipIcon art)
    {
        if (symbol is null) return;
        try { symbol.ShowBalloonTip(5000, "RalvaTec", text, art); } catch { }
    }

    static void NeuStarten()
    {
        if (k.Modus == "dienst") DienstSteuern("restart");
        else lauf?.NeuStarten();
        Hinweis(Programm.T("LANVEDOR Radio startet neu …", "LANVEDOR Radio is restarting …"), ToolTipIcon.Info);
    }

    static void DienstUmschalten()
    {
        try
        {
            using var sc = new ServiceController("RalvaTec");
            // Stopped leads to start; every other state, including pending ones, leads to stop.
            DienstSteuern(sc.Status == ServiceControllerStatus.Stopped ? "start" : "stop");
        }
        catch { }
    }

    static void DienstSteuern(string was)
    {
        // start/stop/restart braucht Admin-Rechte → per UAC-cmd
        string arg = was == "restart"
            ? "/c sc stop RalvaTec & timeout /t 3 /nobreak >nul & sc start RalvaTec"
            : $"/c sc {was} RalvaTec";
        // Verb "runas" needs UseShellExecute. If the UAC prompt is cancelled, Process.Start
        // throws, and the catch ignores it.
        try { Process.Start(new ProcessStartInfo("cmd.exe", arg) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }); }
        catch { }
    }

    static void Beenden()
    {
        // Only own-server mode asks for confirmation, because quitting there stops Lauf after the
        // loop ends.
        if (k.Modus != "dienst" &&
            MessageBox.Show(Programm.T("LANVEDOR Radio beenden? Dann ist LANVEDOR Radio auf keinem Gerät mehr erreichbar, bis du es wieder startest.", "Quit LANVEDOR Radio? LANVEDOR Radio will not be reachable from any device until you start it again."),
                "RalvaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        Application.Exit();   // Dienst-Modus: läuft weiter, nur das Symbol verschwindet
    }
}
