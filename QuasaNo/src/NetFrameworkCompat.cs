using System.Diagnostics;
using System.Text.RegularExpressions;

namespace QuasaNo;

/// <summary>
/// The few .NET (Core) members the installer uses that .NET Framework 4.8 and Mono lack, with the
/// same behaviour, so the original calls compile unchanged.
/// </summary>
internal static class NetFrameworkCompat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(string text)
    {
        public bool Contains(string value, StringComparison comparisonType) => text.IndexOf(value, comparisonType) >= 0;
    }

    extension(ProcessStartInfo psi)
    {
        public ArgumentAppender ArgumentList => new(psi);
    }

    extension(Process process)
    {
        public void Kill(bool entireProcessTree)
        {
            // taskkill /T also ends the child processes; where it is missing only the process itself ends.
            if (entireProcessTree) try { using var t = Process.Start(new ProcessStartInfo("taskkill", "/PID " + process.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true }); t?.WaitForExit(); } catch { }
            if (!process.HasExited) process.Kill();
        }
    }
}

/// <summary>
/// Each Add appends one argument to Arguments, quoted by the Windows command-line rules as
/// ArgumentList does.
/// </summary>
internal sealed class ArgumentAppender(ProcessStartInfo psi)
{
    public void Add(string value) => psi.Arguments += (psi.Arguments.Length > 0 ? " " : "") + Quote(value);

    static string Quote(string value) => value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? value
        : "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
}
