using System.Reflection;

[assembly: AssemblyTitle("UnifiedEntryClientAutoUpdate")]
[assembly: AssemblyVersion("1.0.0.0")]

// log4net 从 App.config 读取配置
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
