/*
 * Runs the local HTTP server on the configured port: Start binds an HttpListener and hands every
 * request to Bedienen on its own task. Bedienen maps the path to a custom logo, a static file
 * under the web folder, or a PHP script run through php-cgi as CGI. Cgi records each php-cgi
 * process in the shared list prozesse, so Stop can kill scripts still running, and removes it when
 * done. Start problems are not thrown; they go to Protokoll and are raised as Meldung.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace RalvaTec;

/// <summary>
/// Lokaler Webserver: liefert den Ordner „web“ aus, führt .php über php-cgi.exe (CGI/1.1) aus
/// und nimmt eigene Sender-Logos aus dem Logo-Ordner.
/// </summary>
internal sealed class Lauf
{
    readonly Konfig k;
    /// <summary>
    /// php-cgi processes of requests now being served. Cgi adds and removes them and Stop kills
    /// them, always under a lock, because requests run on pool threads.
    /// </summary>
    readonly List<Process> prozesse = new();
    HttpListener? hoerer;

    /// <summary>Ein Problem, das den Server aufhält (Port belegt, PHP fehlt).</summary>
    public event Action<string>? Meldung;

    public Lauf(Konfig k) => this.k = k;

    string Web => Path.GetFullPath(Path.Combine(k.Ordner, "web"));
    string PhpCgi => Path.Combine(k.Ordner, "php", "php-cgi.exe");

    public void Start()
    {
        // Checked before binding, so a missing PHP leaves the port free and hoerer unset.
        if (!File.Exists(PhpCgi))
        {
            Melden(Programm.T("PHP fehlt: ", "PHP is missing: ") + PhpCgi + Programm.T(". Bitte die Einrichtung wiederholen.", ". Please run setup again."));
            return;
        }
        var h = new HttpListener();
        h.Prefixes.Add($"http://+:{k.Port}/");
        try { h.Start(); }
        catch (Exception e)
        {
            Melden(Programm.T($"Port {k.Port} ist belegt – LANVEDOR Radio kann nicht starten (", $"Port {k.Port} is taken – LANVEDOR Radio cannot start (") + e.Message + ").");
            return;
        }
        hoerer = h;
        Protokoll.Schreiben($"Server auf Port {k.Port}: {Web}");
        // Accept loop: GetContextAsync throws once Stop closes the listener, which ends the loop.
        // Each request gets its own task, so a long CGI stream does not block others.
        Task.Run(async () =>
        {
            while (h.IsListening)
            {
                HttpListenerContext c;
                try { c = await h.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Bedienen(c));
            }
        });
    }

    public void Stop()
    {
        // Stop waits neither for the accept loop nor for running requests; killing php-cgi ends
        // their output, and Cgi removes the process from the list itself.
        try { hoerer?.Close(); } catch { }
        hoerer = null;
        lock (prozesse)
            foreach (var p in prozesse)
                try { p.Kill(); } catch { }
    }

    public void NeuStarten()
    {
        Stop();
        Start();
    }

    void Melden(string text)
    {
        Protokoll.Schreiben(text);
        Meldung?.Invoke(text);
    }

    async Task Bedienen(HttpListenerContext c)
    {
        var a = c.Response;
        try
        {
            // Unescaped before mapping, so an encoded %2e%2e becomes .. and still meets the
            // containment check below.
            var pfad = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
            var teil = pfad.TrimStart('/');
            // Eigene Logos gehen vor die mitgelieferten.
            var logo = teil.StartsWith("logos/") ? Path.Combine(Konfig.Logoordner, teil.Substring(6)) : null;
            // The file-name check keeps the rest free of folders: logos/../x gives file name x,
            // not ../x, so it goes on to the web folder. A logo missing from the custom folder
            // also falls through to the bundled one.
            if (logo != null && Path.GetFileName(logo) == teil.Substring(6) && File.Exists(logo))
            {
                await Senden(a, logo);
                return;
            }
            var datei = Path.GetFullPath(Path.Combine(Web, teil));
            // The separator is appended so that a sibling folder such as web2 fails the prefix
            // test. For example, /../einrichtung.json resolves to the folder above web and gets
            // 403.
            if (datei != Web && !datei.StartsWith(Web + Path.DirectorySeparatorChar))
            {
                a.StatusCode = 403;
                return;
            }
            if (Directory.Exists(datei))
            {
                // A folder without a trailing slash is redirected with its query, e.g. /daten to
                // /daten/, so relative links inside its index.php resolve in that folder.
                if (!pfad.EndsWith("/"))
                {
                    a.Redirect(pfad + "/" + c.Request.Url.Query);
                    return;
                }
                datei = Path.Combine(datei, "index.php");
                pfad += "index.php";
            }
            if (!File.Exists(datei)) a.StatusCode = 404;
            else if (datei.EndsWith(".php", StringComparison.OrdinalIgnoreCase)) await Cgi(c, datei, pfad);
            else await Senden(a, datei);
        }
        catch (Exception e)
        {
            Protokoll.Schreiben("Server " + c.Request.RawUrl + ": " + e.Message);
            try { a.StatusCode = 500; } catch { }
        }
        finally
        {
            try { a.Close(); } catch { }
        }
    }

    static async Task Senden(HttpListenerResponse a, string datei)
    {
        a.ContentType = System.Web.MimeMapping.GetMimeMapping(datei);
        using var f = File.OpenRead(datei);
        a.ContentLength64 = f.Length;
        await f.CopyToAsync(a.OutputStream);
    }

    /// <summary>Führt ein PHP-Skript als CGI/1.1 aus; die Ausgabe geht ungepuffert an den Aufrufer (Radio-Streams).</summary>
    async Task Cgi(HttpListenerContext c, string skript, string name)
    {
        var q = c.Request;
        var a = c.Response;
        var si = new ProcessStartInfo(PhpCgi)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(skript),
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var env = si.Environment;
        // Each request header becomes a CGI variable: X-Test turns into HTTP_X_TEST.
        foreach (string h in q.Headers)
            env["HTTP_" + h.ToUpperInvariant().Replace('-', '_')] = q.Headers[h];
        env["REDIRECT_STATUS"] = "200";    // php.ini: cgi.force_redirect=1
        env["GATEWAY_INTERFACE"] = "CGI/1.1";
        env["SCRIPT_FILENAME"] = skript;
        env["SCRIPT_NAME"] = name;
        env["REQUEST_METHOD"] = q.HttpMethod;
        env["REQUEST_URI"] = q.RawUrl;
        env["QUERY_STRING"] = q.Url.Query.TrimStart('?');
        env["CONTENT_TYPE"] = q.ContentType ?? "";
        env["CONTENT_LENGTH"] = q.HasEntityBody ? q.ContentLength64.ToString() : "";
        env["SERVER_NAME"] = q.Url.Host;
        env["SERVER_PORT"] = k.Port.ToString();
        env["SERVER_PROTOCOL"] = "HTTP/" + q.ProtocolVersion;
        env["REMOTE_ADDR"] = q.RemoteEndPoint.Address.ToString();
        env["DOCUMENT_ROOT"] = Web;
        env["PHPRC"] = Path.GetDirectoryName(PhpCgi);
        env["GLXR_DATEN"] = Konfig.Datenordner;

        using var p = Process.Start(si)!;
        lock (prozesse) prozesse.Add(p);
        try
        {
            // Stderr is drained from the start, so php-cgi cannot block on a full error pipe while
            // stdin and stdout are still being handled.
            var fehler = p.StandardError.ReadToEndAsync();
            // Closing stdin after the body (empty for GET) gives PHP the end of its input.
            using (var ein = p.StandardInput.BaseStream)
                await q.InputStream.CopyToAsync(ein);

            // Kopfzeilen bis zur Leerzeile, dann der Inhalt so, wie er kommt.
            var aus = p.StandardOutput.BaseStream;
            var kopf = new List<byte>();
            // Read byte by byte so that no body byte is taken past the blank line. The loop stops
            // after \n\n or \n\r\n, e.g. on the last byte of Status: 418\r\n\r\n; if the output
            // ends first, all of it counts as header.
            for (int b; (b = aus.ReadByte()) >= 0;)
            {
                kopf.Add((byte)b);
                var n = kopf.Count;
                if (b == '\n' && ((n >= 2 && kopf[n - 2] == '\n') || (n >= 4 && kopf[n - 2] == '\r' && kopf[n - 3] == '\n')))
                    break;
            }
            foreach (var zeile in Encoding.UTF8.GetString(kopf.ToArray()).Split('\n'))
            {
                var i = zeile.IndexOf(':');
                if (i <= 0) continue;
                var (feld, wert) = (zeile.Substring(0, i).Trim(), zeile.Substring(i + 1).Trim());
                switch (feld.ToLowerInvariant())
                {
                    case "status":
                        a.StatusCode = int.Parse(wert.Split(' ')[0]);
                        if (wert.Contains(' ')) a.StatusDescription = wert.Substring(wert.IndexOf(' ') + 1);
                        break;
                    case "location":
                        // Location alone yields 302; a Status line after it still overrides the
                        // code.
                        if (a.StatusCode == 200) a.StatusCode = 302;
                        a.RedirectLocation = wert;
                        break;
                    case "content-type": a.ContentType = wert; break;
                    case "content-length": a.ContentLength64 = long.Parse(wert); break;
                    case "transfer-encoding": break;
                    default: a.AppendHeader(feld, wert); break;
                }
            }

            var puffer = new byte[16384];
            for (int n; (n = await aus.ReadAsync(puffer, 0, puffer.Length)) > 0;)
            {
                a.OutputStream.Write(puffer, 0, n);
                // Flushed after every read so that radio streams reach the client as PHP produces
                // them.
                a.OutputStream.Flush();
            }
            var text = (await fehler).Trim();
            if (text.Length > 0) Protokoll.Schreiben("PHP " + name + ": " + text);
        }
        finally
        {
            lock (prozesse) prozesse.Remove(p);
            // The process may still run here, e.g. when writing to a client that went away threw.
            try { if (!p.HasExited) p.Kill(); } catch { }
        }
    }
}
