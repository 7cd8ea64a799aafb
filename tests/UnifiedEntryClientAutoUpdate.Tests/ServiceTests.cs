/*
 * Exercises the built service as a process under Mono. One test starts it with mono-service, sends
 * SIGTERM, and checks the log for start followed by stop. The other runs installutil and checks
 * the settings that ProjectInstaller declares. Run, WaitFor and ReadLog are shared helpers: they
 * start tools in the output directory, poll a condition, and read the log while the service still
 * writes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace UnifiedEntryClientAutoUpdate.Tests
{
    /// <summary>
    /// 服务的启动, 停止与安装
    /// </summary>
    public class ServiceTests
    {
        private static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void MonoService_logs_start_then_stop_on_sigterm()
        {
            var log = Path.Combine(OutDir, "logs", "UnifiedEntryClientAutoUpdate.log");
            // A fresh lock file for each run; mono-service writes the service process id into it,
            // and kill later reads that id.
            var lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            // Deleting the old log keeps lines from an earlier run from satisfying the waits;
            // File.Delete does nothing when the file is absent.
            File.Delete(log);

            Run("mono-service", "-d:" + OutDir + " -l:" + lockFile + " UnifiedEntryClientAutoUpdate.exe");
            Assert.True(WaitFor(() => ReadLog(log).Contains("Service OnStart") && File.Exists(lockFile)), ReadLog(log));
            Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim());
            Assert.True(WaitFor(() => ReadLog(log).Contains("Service OnStop")), ReadLog(log));
            var text = ReadLog(log);
            Assert.True(text.IndexOf("Service OnStart") < text.IndexOf("Service OnStop"));
        }

        [Fact]
        public void Installutil_installs_the_service_that_UpgradeHelper_looks_up()
        {
            Assert.Equal(0, Run("mono", "/usr/lib/mono/4.5/installutil.exe UnifiedEntryClientAutoUpdate.exe"));

            var installers = new ProjectInstaller().Installers;
            var service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("UnifiedEntryClientAutoUpdateService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        private static int Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = OutDir }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times, 200 ms apart (about 20 seconds), then returns the result of
            // one final check.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(200);
            }

            return condition();
        }

        private static string ReadLog(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            // FileShare.ReadWrite lets the log be read while the service still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
