/*
 * Holds the string constants shared by the update tooling: installer name prefix, account names,
 * drive roots, service and registry locations, and helper program names with their working
 * folders. Being const, each value is copied into any code that uses it.
 */
namespace TM1800SW
{
    public class Consts
    {
        /// <summary>
        /// The trailing space is part of the value.
        /// </summary>
        public const string MSIP_FILE_NAME_START    = "TM1800 SW ";
        public const string TM1800_USER_NAME        = "TM1800";
        public const string TM1800_PASSWORD         = "";
        public const string ADMIN_USER_NAME         = "administrator";
        public const string DOMAIN                  = ""; // domain or local machine name
        public const string ORIGINAL_ADMIN_PWD      = "<ADMIN_PASSWORD>";

        /// <summary>
        /// Each drive root ends in one backslash, so a file name can be appended directly.
        /// </summary>
        public const string MSIP_SOURCE_PATH        = "E:\\";
        public const string MSIP_DESTINATION_PATH   = "D:\\";

        public const string TM1800SERVICE_NAME      = "TM1800 Broadcast server";
        public const string TM1800_REGISTRY_KEY     = "Software\\Welvovio\\TM1800";
        /// <summary>
        /// Same path under WOW6432Node, where entries written by 32-bit programs appear in the
        /// 64-bit registry view.
        /// </summary>
        public const string TM1800_REGISTRY_KEY_64  = "Software\\WOW6432Node\\Welvovio\\TM1800";
        public const string TM1800_REGISTRY_VALUE   = "VersionInstalled";

        public const string AMZSERVER_START         = "D:\\HMI\\RunAmzServer";
        public const string AMZSERVER_WORKDIR       = "D:\\HMI\\";

        /// <summary>
        /// The escaped quotes stay in the value, so a name with spaces remains a single token on a
        /// command line.
        /// </summary>
        public const string UPDATER_FILENAME        = "\"TM1800 Update Manager.exe\"";
        public const string UPDATER_WORKDIR         = "D:\\HMI\\";

        public const string SERVER_FILENAME        = "\"RemoteServer.exe\"";
        public const string SERVER_WORKDIR         = "D:\\HMI\\";

        /// <summary>
        /// Windows Installer lists products under this key; ProductName, and SourceList with its
        /// PackageName value, sit beneath each product's entry.
        /// </summary>
        public const string INSTALLER_PATH_REGISTRY_KEY = "SOFTWARE\\Classes\\Installer\\Products";
        public const string PRODUCT_NAME_REGISTRY_VALUE = "ProductName";
        public const string SOURCE_LIST_NAME = "SourceList";
        public const string PACKAGE_NAME = "PackageName";
        public const string TM1800_PRODUCT_NAME = "TM1800";
    }
}
