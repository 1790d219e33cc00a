using System.IO.Compression;
using System.Windows.Forms;

namespace RalvaTec;

/// <summary>Was net48 fehlt und Polyfill nicht bringt.</summary>
internal static class Kompat
{
    extension(Environment)
    {
        /// <summary>Pfad von RalvaTec.exe (unter Mono ist der Prozess mono selbst).</summary>
        public static string ProcessPath => System.Reflection.Assembly.GetEntryAssembly()!.Location;
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string zip, string ordner, bool ueberschreiben)
        {
            using var archiv = ZipFile.OpenRead(zip);
            foreach (var e in archiv.Entries)
            {
                var ziel = Path.GetFullPath(Path.Combine(ordner, e.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                if (e.Name.Length > 0) e.ExtractToFile(ziel, ueberschreiben);
            }
        }
    }

    extension(FolderBrowserDialog dlg)
    {
        /// <summary>net48 zeigt die Beschreibung ohnehin im Dialog.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
