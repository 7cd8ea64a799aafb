// Stand-in for the client's real installer, which cannot be had here: it installs nothing,
// it only appends a line to setup-trace.log in the folder above its own (the service's
// install folder, since the service runs it from a temp folder there) and exits.
using System;
using System.IO;

internal static class Setup
{
    private static void Main()
    {
        // the service starts it by a path with a backslash, which Mono does not count as a separator
        var dir = Path.GetDirectoryName(typeof(Setup).Assembly.Location.Replace('\\', '/'));
        var trace = Path.Combine(dir, "..", "setup-trace.log");
        File.AppendAllText(trace, DateTime.Now + " setup ran" + Environment.NewLine);
    }
}
