/*
 * Provides the TarReader, TarEntry, TarEntryType and TarFile members the program uses, built on
 * SharpZipLib, with entry names read as UTF-8.
 */
using ICSharpCode.SharpZipLib.Tar;

namespace System.Formats.Tar;

// Die Teile von System.Formats.Tar, die net48 fehlen, über SharpZipLib.

public enum TarEntryType : byte
{
    /// <summary>
    /// Old V7 headers mark regular files with a zero byte rather than the character '0'.
    /// </summary>
    V7RegularFile = 0,
    RegularFile = (byte)'0',
    Directory = (byte)'5',
}

public sealed class TarEntry
{
    internal TarEntry(string name, TarEntryType art, Stream? daten) { Name = name; EntryType = art; DataStream = daten; }
    public string Name { get; }
    public TarEntryType EntryType { get; }
    public Stream? DataStream { get; }
}

public sealed class TarReader : IDisposable
{
    readonly TarInputStream tar;

    public TarReader(Stream archiveStream, bool leaveOpen = false) =>
        tar = new TarInputStream(archiveStream, Text.Encoding.UTF8) { IsStreamOwner = !leaveOpen };

    /// <summary>Der Inhalt wird immer kopiert und bleibt so auch nach dem nächsten Eintrag lesbar.</summary>
    public TarEntry? GetNextEntry(bool copyData = false)
    {
        var e = tar.GetNextEntry();
        if (e is null) return null;
        var daten = new MemoryStream();
        // Each file's contents are copied whole into memory; directories get an empty stream.
        if (!e.IsDirectory) { tar.CopyEntryContents(daten); daten.Position = 0; }
        // The header's type flag is cast directly, so flags other than these three become unnamed
        // enum values.
        return new TarEntry(e.Name, (TarEntryType)e.TarHeader.TypeFlag, daten);
    }

    public void Dispose() => tar.Dispose();
}

public static class TarFile
{
    public static Task ExtractToDirectoryAsync(Stream source, string destinationDirectoryName, bool overwriteFiles, Threading.CancellationToken cancellationToken = default)
    {
        using var archiv = TarArchive.CreateInputTarArchive(source, Text.Encoding.UTF8);
        // The source stream stays open for the caller, and extraction finishes before the already
        // completed task is returned.
        archiv.IsStreamOwner = false;
        archiv.ExtractContents(destinationDirectoryName);
        return Task.CompletedTask;
    }
}
