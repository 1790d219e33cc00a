/*
 * Appends one line per call, local time to the second followed by the text, to RalvaTec.log in
 * Konfig.Basisordner, creating the folder each time. The lock keeps threads of this process from
 * interleaving lines.
 */
namespace RalvaTec;

/// <summary>Protokolldatei im Basisordner; Schreiben wirft nie.</summary>
internal static class Protokoll
{
    static readonly object sperre = new();

    public static string Datei => Path.Combine(Konfig.Basisordner, "RalvaTec.log");

    public static void Schreiben(string text)
    {
        try
        {
            lock (sperre)
            {
                Directory.CreateDirectory(Konfig.Basisordner);
                File.AppendAllText(Datei, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
