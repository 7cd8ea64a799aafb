/*
 * Checks a list of update servers for a newer client package and installs it. Upgrade drives the
 * sequence: HasNewVersions downloads packages.json into a fresh temporary folder for this instance
 * and compares its Version with the installed copy. DownloadNewVersions then fetches the named
 * installer into the same folder, and Install runs it and waits. DeleteTempDirectory ends every
 * path, and it copies the downloaded packages.json over the installed one whenever the temp copy
 * still exists. For that reason the failure branches delete the temp copy first, which keeps the
 * old version recorded so the update is retried on the next run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace UnifiedEntryClientAutoUpdate.Models
{
    /// <summary>
    /// 升级帮助类
    /// </summary>
    public class UpgradeHelper
    {
        /// <summary> 日志记录器 </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(MainService));

        /// <summary>
        /// 地址
        /// </summary>
        private readonly List<string> _baseAddress = new List<string>
            {
                "https://update.example/Website/CA/update/",
                "http://203.0.113.10:8081/Website/CA/update/",
                "http://localhost:8686/Website/CA/update/"
            };

        /// <summary>
        /// 文件名
        /// </summary>
        private readonly string _fileName = "packages.json";

        /// <summary>
        /// 升级帮助类
        /// </summary>
        public UpgradeHelper()
        {
            //配置的地址, 为空时使用内置地址
            var address = ConfigurationManager.AppSettings["BaseAddress"];
            if (!string.IsNullOrEmpty(address))
            {
                // A configured value replaces the built-in list entirely; for example "a/;b/"
                // gives two addresses. Each address is joined directly to a file name, so it needs
                // its own trailing slash.
                _baseAddress = new List<string>(address.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }

            // The timestamp plus a GUID makes each instance's temporary folder unique under the
            // install directory, so repeated runs do not share files.
            var dir = string.Format("{0}\\{1:yyyyMMddHHmmss}_{2:N}", CurrentDirectoryPath, DateTime.Now, Guid.NewGuid());

            //创建临时目录
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            TempDirectoryPath = dir;

            //下载的新版本
            TempConfigPath = TempDirectoryPath + "/" + _fileName;

            //目标地址
            ConfigPath = CurrentDirectoryPath + "/" + _fileName;
        }

        /// <summary>
        /// 新版本
        /// </summary>
        public ClientInfo NewClientInfo { get; set; }

        /// <summary>
        /// 文件夹
        /// </summary>
        public string TempDirectoryPath { get; set; }

        /// <summary>
        /// 获取当前安装目录
        /// </summary>
        public string CurrentDirectoryPath
        {
            get
            {
                // This key name must match the ServiceName set by ProjectInstaller. The registry
                // is read again every time the property is accessed.
                var serviceKeyPath = @"SYSTEM\CurrentControlSet\Services\UnifiedEntryClientAutoUpdateService";

                RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(serviceKeyPath);

                if (serviceKey != null)
                {
                    // ImagePath may be quoted when the executable path contains spaces, so quotes
                    // are removed before the parent directory is taken.
                    var path = serviceKey.GetValue("ImagePath").ToString().Replace("\"", string.Empty);
                    serviceKey.Close();

                    var fileInfo = new FileInfo(path);
                    if (fileInfo.Directory != null)
                    {
                        return fileInfo.Directory.ToString();
                    }
                }

                // Reached when the service key does not exist or the path has no directory.
                return string.Empty;
            }
        }

        /// <summary>
        /// 临时配制
        /// </summary>
        public string TempConfigPath { get; set; }

        /// <summary>
        /// 配制
        /// </summary>
        public string ConfigPath { get; set; }

        /// <summary>
        /// 升级
        /// </summary>
        public void Upgrade()
        {
            if (HasNewVersions())
            {
                _log.Info("HasNewVersions true");
                if (DownloadNewVersions())
                {
                    _log.Info("DownloadNewVersions true");
                    Install();
                    _log.Info("Install true");
                }
                else
                {
                    _log.Info("DownloadNewVersions false");
                    // Deleting the downloaded packages.json first stops DeleteTempDirectory from
                    // copying it over the installed one, so the old version stays recorded and the
                    // check repeats next run.
                    File.Delete(TempConfigPath);//未安装, 不记录新版本
                    DeleteTempDirectory();
                }
            }
            else
            {
                DeleteTempDirectory();
                _log.Info("HasNewVersions false");
            }
        }

        /// <summary>
        /// 是否存在新版本
        /// </summary>
        /// <returns></returns>
        private bool HasNewVersions()
        {
            // 加载新版本文件

            foreach (var item in _baseAddress)
            {
                try
                {
                    var web = new WebClient();
                    web.DownloadFile(item + _fileName, TempConfigPath);
                    // Addresses are tried in order and the loop stops at the first successful
                    // download. If all fail, no temp file exists and the method returns false.
                    break;
                }
                catch (Exception ex)
                {
                    _log.Error("HasNewVersions->Download ConfigFile Exception:" + ex.Message + ",address:" + item, ex);
                }
            }

            if (File.Exists(TempConfigPath))
            {
                try
                {
                    //加载新版本
                    var newText = File.ReadAllText(TempConfigPath, Encoding.Default);
                    NewClientInfo = JsonConvert.DeserializeObject<ClientInfo>(newText);

                    // With no local packages.json, or one that deserializes to null, any
                    // downloaded package counts as new.
                    if (!File.Exists(ConfigPath))
                    {
                        return true;
                    }

                    var currentText = File.ReadAllText(ConfigPath, Encoding.Default);
                    var currentClientInfo = JsonConvert.DeserializeObject<ClientInfo>(currentText);

                    if (currentClientInfo == null)
                    {
                        return true;
                    }

                    // Example: installed Version 5 and downloaded 6 returns true, while 6 and 6
                    // returns false. Read or parse exceptions are logged by the catch and fall
                    // through to false.
                    return currentClientInfo.Version < NewClientInfo.Version;
                }
                catch (Exception ex)
                {
                    _log.Error("HasNewVersions->Check Version Error:" + ex.Message, ex);
                }
            }

            return false;
        }

        /// <summary>
        /// 下载新版本
        /// </summary>
        /// <returns></returns>
        private bool DownloadNewVersions()
        {
            // The name comes from the server's packages.json and is appended to both the URL and
            // the temp folder path. It must be a bare file name so the download lands inside
            // TempDirectoryPath.
            if (NewClientInfo == null || !IsPlainFileName(NewClientInfo.Name))
            {
                _log.Error("DownloadNewVersions invalid file name:" + (NewClientInfo == null ? null : NewClientInfo.Name));
                return false;
            }

            foreach (var item in _baseAddress)
            {
                // Uses the same address order as HasNewVersions and returns true at the first
                // address that serves the file.
                var newFileUrl = item + NewClientInfo.Name;
                try
                {
                    var web = new WebClient();
                    web.DownloadFile(newFileUrl, TempDirectoryPath + "\\" + NewClientInfo.Name);
                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error("DownloadNewVersions Exception:" + ex.Message + ",address:" + newFileUrl, ex);
                }
            }

            return false;
        }

        /// <summary>
        /// 是否为不含目录的文件名
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            // Example: "setup.exe" passes, while "..\setup.exe", ".." or an empty name fails. The
            // explicit backslash check rejects a directory separator independently of the
            // invalid-character set.
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOf('\\') < 0
                && name != "."
                && name != "..";
        }

        /// <summary>
        /// 安装
        /// </summary>
        private void Install()
        {
            try
            {
                var pro = Process.Start(TempDirectoryPath + "\\" + NewClientInfo.Name);
                if (pro != null)
                {
                    _log.Error("Install WaitForExit");
                    // Blocks until the installer exits, because its exit code decides whether the
                    // new version is recorded.
                    pro.WaitForExit();//等待新程序运行结束
                    if (pro.ExitCode != 0)
                    {
                        _log.Error("Install ExitCode:" + pro.ExitCode);
                        // On a nonzero exit code the temp packages.json is removed so it is not
                        // recorded as installed. On exit code 0 it survives and
                        // DeleteTempDirectory copies it over ConfigPath.
                        File.Delete(TempConfigPath);//安装失败, 不记录新版本, 下次再装
                    }

                    DeleteTempDirectory();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Install Error:" + ex.Message, ex);
                // A start failure is treated like a failed install, so the new version is not
                // recorded.
                File.Delete(TempConfigPath);
                DeleteTempDirectory();
            }
        }

        /// <summary>
        /// 删除临时目录
        /// </summary>
        private void DeleteTempDirectory()
        {
            try
            {
                if (File.Exists(TempConfigPath))
                {
                    // This copy is what marks a version as installed, because the next
                    // HasNewVersions compares against ConfigPath. Overwrite is allowed because the
                    // file usually exists already.
                    File.Copy(TempConfigPath, ConfigPath, true);
                }

                _log.Error("DeleteTempDirectory " + TempDirectoryPath);
                // Deletes recursively, including the downloaded installer. Failures are only
                // logged, so the folder can remain on disk.
                Directory.Delete(TempDirectoryPath, true);
            }
            catch (Exception ex)
            {
                _log.Error("DeleteTempDirectory Error:" + ex.Message + ",路径:" + TempDirectoryPath, ex);
            }
        }
    }
}
