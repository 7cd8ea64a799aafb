/*
 * Holds the package file name and the integer version read from packages.json. Versions are
 * compared as plain integers, so a higher number counts as newer.
 */
namespace UnifiedEntryClientAutoUpdate.Models
{
    /// <summary>
    /// 客户端信息
    /// </summary>
    public class ClientInfo
    {
        /// <summary>
        /// 客户端信息
        /// </summary>
        public ClientInfo()
        {
            Name = string.Empty;
            Version = 0;
        }

        /// <summary>
        /// 获取或设置 生成时间.
        /// </summary>
        /// <value>The version.</value>
        public int Version { get; set; }

        /// <summary>
        /// 获取或设置 软件名字.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
    }
}
