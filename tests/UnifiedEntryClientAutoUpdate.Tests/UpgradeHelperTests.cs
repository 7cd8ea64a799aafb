/*
 * Tests UpgradeHelper.Upgrade against a temporary site directory and install directory under a
 * fresh temp root. The constructor puts setup.exe on the site and registers an ImagePath that
 * points into the install directory. It then serves the root over HttpListener on a background
 * thread, which records every requested path. Each test writes packages.json files, runs Upgrade,
 * then checks the requests and the files; Dispose closes the listener and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using UnifiedEntryClientAutoUpdate.Models;
using Xunit;

namespace UnifiedEntryClientAutoUpdate.Tests
{
    /// <summary>
    /// 升级: 本机的升级站点 (App.config 的 BaseAddress: 第一个地址不应答, 第二个是它)
    /// </summary>
    public class UpgradeHelperTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private readonly string _site;

        private readonly string _install;

        private readonly List<string> _requests = new List<string>();

        private readonly HttpListener _listener = new HttpListener();

        public UpgradeHelperTests()
        {
            _site = Directory.CreateDirectory(Path.Combine(_root, "Website/CA/update")).FullName;
            _install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe"), Path.Combine(_site, "setup.exe"));

            // 如服务控制管理器安装服务时所写
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\UnifiedEntryClientAutoUpdateService"))
            {
                // The tests look for packages.json and setup-trace.log in _install, so Upgrade has
                // to find the install directory through this quoted path.
                key.SetValue("ImagePath", "\"" + Path.Combine(_install, "UnifiedEntryClientAutoUpdate.exe") + "\"");
            }

            _listener.Prefixes.Add("http://127.0.0.1:18686/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        [Theory]
        [InlineData(2, 1, true)]
        [InlineData(2, 0, true)]
        [InlineData(1, 1, false)]
        public void Upgrade_installs_only_a_newer_version(int siteVersion, int installedVersion, bool installs)
        {
            var sitePackages = WritePackages(_site, siteVersion, "setup.exe");
            // Version 0 writes no installed packages.json, which covers a first install; the final
            // comparison then needs Upgrade to have created that file.
            var installedPackages = installedVersion == 0 ? Path.Combine(_install, "packages.json") : WritePackages(_install, installedVersion, "setup.exe");

            new UpgradeHelper().Upgrade();

            // Site 2 over installed 1, or over nothing installed, downloads setup.exe; equal
            // versions 1 and 1 download nothing. setup-trace.log shows that setup.exe ran.
            Assert.Equal(installs, _requests.Contains("/Website/CA/update/setup.exe"));
            Assert.Equal(installs, File.Exists(Path.Combine(_install, "setup-trace.log")));
            Assert.Equal(File.ReadAllText(sitePackages), File.ReadAllText(installedPackages));
            Assert.Empty(Directory.GetDirectories(_install));
        }

        [Fact]
        public void Upgrade_keeps_the_installed_version_when_the_installer_fails()
        {
            WritePackages(_site, 2, "setup.exe");
            var installedPackages = WritePackages(_install, 1, "setup.exe");
            Directory.CreateDirectory(Path.Combine(_install, "setup-trace.log")); // 安装程序写不了它, 以非零退出

            new UpgradeHelper().Upgrade();

            Assert.Contains("/Website/CA/update/setup.exe", _requests);
            // packages.json still holds version 1, so a failed install leaves the installed
            // version record unchanged.
            Assert.Contains("\"Version\": 1", File.ReadAllText(installedPackages));
        }

        [Fact]
        public void Upgrade_refuses_a_name_that_is_not_a_plain_file_name()
        {
            // A real setup.exe at Website/CA/setup.exe would let a download of that name succeed,
            // so only the check on the name can explain why no download happens.
            File.Copy(Path.Combine(_site, "setup.exe"), Path.Combine(_site, "../setup.exe"));
            WritePackages(_site, 2, "..\\setup.exe");

            new UpgradeHelper().Upgrade();

            Assert.Equal(new[] { "/Website/CA/update/packages.json" }, _requests);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext in Serve throw, which ends its
            // loop.
            _listener.Close();
            Directory.Delete(_root, true);
        }

        private static string WritePackages(string directory, int version, string name)
        {
            var path = Path.Combine(directory, "packages.json");
            // Version 2 with name setup.exe gives {"Version": 2, "Name": "setup.exe"}. Backslashes
            // are doubled so that ..\setup.exe stays valid JSON. The failure test searches for
            // this exact "Version": spacing.
            File.WriteAllText(path, "{\"Version\": " + version + ", \"Name\": \"" + name.Replace("\\", "\\\\") + "\"}");
            return path;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    // Locked because this thread adds paths while a test thread reads the list.
                    lock (_requests)
                    {
                        _requests.Add(path);
                    }

                    // The URL path maps onto the temp root, so /Website/CA/update/setup.exe
                    // becomes _root/Website/CA/update/setup.exe; a missing file gets a 404.
                    var file = Path.Combine(_root, path.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }

                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // 站点已关闭
            }
        }
    }
}
