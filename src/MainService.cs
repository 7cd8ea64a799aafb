/*
 * Runs as a Windows service that checks for upgrades on a timer. OnStart logs and starts the
 * timer. Each tick stops the timer, creates an UpgradeHelper, calls Upgrade, and restarts the
 * timer. Program.Main hands one MainService instance to ServiceBase.Run, which calls OnStart and
 * OnStop.
 */
using System.ServiceProcess;
using System.Timers;
using UnifiedEntryClientAutoUpdate.Models;
using log4net;

namespace UnifiedEntryClientAutoUpdate
{
    /// <summary>
    /// 服务
    /// </summary>
    public class MainService : ServiceBase
    {
        private readonly ILog log = LogManager.GetLogger(typeof(MainService));

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 服务
        /// </summary>
        public MainService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            log.Info("Service OnStart");
            // 1000 * 60 * 30 is 1,800,000 ms, or 30 minutes, so the first check comes 30 minutes
            // after the service starts, not at start.
            var timer = new Timer { Enabled = true, Interval = 1000 * 60 * 30 };//调用时间
            timer.Start();
            timer.Elapsed += (sender, e) =>
            {
                timer.Stop();//升级期间不再触发, 以免同时运行两个安装程序
                try
                {
                    log.Info("Service CheckUpdateTimer");
                    var up = new UpgradeHelper();
                    up.Upgrade();
                }
                finally
                {
                    // Restarting in finally keeps the checks going even when Upgrade throws; the
                    // next tick comes 30 minutes after this check ends, not after it began.
                    timer.Start();
                }
            };

        }

        /// <summary>
        /// 停止服务
        /// </summary>
        protected override void OnStop()
        {
            log.Info("Service OnStop");
          
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "Service1";
        }
    }
}

namespace UnifiedEntryClientAutoUpdate
{
    /// <summary>
    /// Program
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 程序的主入口点
        /// </summary>
        private static void Main()
        {
            // ServiceBase.Run blocks until the service has stopped.
            var servicesToRun = new System.ServiceProcess.ServiceBase[] { new MainService() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
