using System.ServiceProcess;

namespace RalvaTec;

/// <summary>Windows-Dienst „RalvaTec“: führt den lokalen Webserver ohne Anmeldung aus.</summary>
internal sealed class Dienst : ServiceBase
{
    Lauf? lauf;

    public Dienst() => ServiceName = "RalvaTec";

    protected override void OnStart(string[] args)
    {
        lauf = new Lauf(Konfig.Laden());
        lauf.Start();
    }

    protected override void OnStop() => lauf?.Stop();
}
