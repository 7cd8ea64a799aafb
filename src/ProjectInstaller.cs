/*
 * Registers the update service with Windows at install time, running it as LocalSystem with
 * automatic start.
 */
namespace UnifiedEntryClientAutoUpdate
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    /// <summary>
    /// ProjectInstaller
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller MainServiceProcessInstaller;

        private ServiceInstaller MainServiceInstaller;

        private IContainer components = null;

        // ReSharper disable once InconsistentNaming

        /// <summary>
        /// 自动安装服务
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is the registry key name that UpgradeHelper reads to find the install
        /// directory, so the two must change together.
        /// </summary>
        private void InitializeComponent()
        {
            MainServiceProcessInstaller = new ServiceProcessInstaller();
            MainServiceInstaller = new ServiceInstaller();
            MainServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            MainServiceProcessInstaller.Password = null;
            MainServiceProcessInstaller.Username = null;
            MainServiceInstaller.Description = "统一CA选择客户端自动更新服务";
            MainServiceInstaller.DisplayName = "UnifiedEntryClientAutoUpdate";
            MainServiceInstaller.ServiceName = "UnifiedEntryClientAutoUpdateService";
            MainServiceInstaller.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] { MainServiceProcessInstaller, MainServiceInstaller });
        }
    }
}
