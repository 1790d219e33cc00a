// Stand-in for php-cgi.exe of PHP for Windows, which cannot be had here: runs Debian's php-cgi
// with the same arguments, on the inherited stdin, stdout and stderr, and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class Programm
{
    static int Main(string[] args)
    {
        var php = Process.Start(new ProcessStartInfo("php-cgi",
            string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) { UseShellExecute = false });
        php.WaitForExit();
        return php.ExitCode;
    }
}
