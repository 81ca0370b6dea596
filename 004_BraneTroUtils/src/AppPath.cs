/*
 * Works out where the application keeps its files on disk. The base folders come from
 * GetSpesialFolderPath, which joins a system special folder, the company name and a product name.
 * It creates that folder if it is missing and then returns it. The per-user folder uses the 2.0
 * product name, while the machine-wide folder uses 2.1. Derived folders such as logs, temp,
 * handlers and update only add a subfolder name and are not created here. Once
 * SetSpecialFolderToCurrent is called, every later lookup returns the application folder instead.
 */
using System;
using System.Reflection;
using System.IO;
using System.Diagnostics;

namespace BraneTro.Utils
{
    public static class AppPath
    {
        /// <summary>
        /// Middle segment of every path that GetSpesialFolderPath builds, between the special
        /// folder and the product name.
        /// </summary>
        public const string BraneTroCompanyName = "BraneTro";

        /// <summary>
        /// Default product segment, used by the per-user data folder and by every fallback in
        /// GetSpesialFolderPath.
        /// </summary>
        public const string BraneTroProductName = "BraneTro 2.0";
        /// <summary>
        /// Product segment for GetLocalUserAppDataPath and for the machine-wide data folder.
        /// </summary>
        public const string BraneTroProduct21Name = "BraneTro 2.1";
        public const string BraneTroProductDocName = "BraneTro 2.1";

        public static string ApplicationFolder
        {
            get
            {
                // Folder the app domain loads from. Plugins, adapters and the
                // SetSpecialFolderToCurrent override all resolve to it.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Each read goes through GetSpesialFolderPath, so it creates the folder if missing. It
        /// yields LocalApplicationData\BraneTro\BraneTro 2.0.
        /// </summary>
        public static string LocalDataFolder => GetLocalUserAppData20Path();

        public static string CommonDataFolder
        {
            get
            {
                // Machine-wide folder under CommonApplicationData with the 2.1 product segment. It
                // is also created on each read, so the process needs write rights there unless
                // SetSpecialFolderToCurrent was called.
                return GetCommonAppDataPath();
            }
        }

        public static string ScriptHandlersFolder
        {
            get
            {
                // Only the path is combined; the Handlers subfolder itself is not created here.
                return Path.Combine(LocalDataFolder, "Handlers");
            }
        }

        public static string NotificationHandlersFolder
        {
            get
            {
                return Path.Combine(LocalDataFolder, "Notification");
            }
        }

        public static string SystemPluginsFolder
        {
            get
            {
                // System and external plugins share the application folder.
                return ApplicationFolder;
            }
        }

        public static string ExternalPluginsFolder
        {
            get
            {
                return ApplicationFolder;
            }
        }

        public static bool UseApplicationFolderForAdapters { get; set; }

        public static string AdaptersFolder
        {
            get
            {
                // Always under the application folder, never under the data folders.
                return Path.Combine(ApplicationFolder, "Providers");
            }
        }

        public static string UpdateDownloadFolder
        {
            get
            {
                // Update downloads go to the machine-wide folder, so all users of the machine
                // share them.
                return Path.Combine(CommonDataFolder, "Update");
            }
        }

        public static string LogsFolder
        {
            get
            {
                // Reading LocalDataFolder creates the data folder, but not the Logs subfolder.
                string appData = LocalDataFolder;
                return Path.Combine(appData, "Logs");
            }
        }

        public static string BraneTroDocumentsFolder
        {
            get
            {
                // Falls back to the desktop when the documents folder cannot be resolved. The
                // BraneTro 2.1 subfolder is not created here.
                var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (String.IsNullOrEmpty(myDocuments))
                    myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (String.IsNullOrEmpty(myDocuments))
                    myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                return Path.Combine(myDocuments, "BraneTro 2.1");
            }
        }

        /// <summary>
        /// CodeManager writes generated sources and assemblies here, and AppUtils.ClearTempFolder
        /// empties it.
        /// </summary>
        public static string TempFolder => Path.Combine(LocalDataFolder, "temp");

        /// <summary>
        /// Возвращает путь к папке с данными приложения для хранения в ней настроек и прочих данных пользователя.
        /// </summary>
        public static string GetLocalUserAppData20Path()
        {
            // Uses the 2.0 product segment, unlike GetLocalUserAppDataPath, so folders for both
            // product names can exist at the same time.
            return GetSpesialFolderPath(Environment.SpecialFolder.LocalApplicationData, AppPath.BraneTroProductName);
        }

        /// <summary>
        /// Возвращает путь к папке с данными приложения для хранения в ней настроек и прочих данных пользователя.
        /// </summary>
        public static string GetLocalUserAppDataPath()
        {
            return GetSpesialFolderPath(Environment.SpecialFolder.LocalApplicationData, AppPath.BraneTroProduct21Name);
        }

        public static string GetCommonAppDataPath()
        {
            // Gives CommonApplicationData\BraneTro\BraneTro 2.1, created if missing.
            return GetSpesialFolderPath(Environment.SpecialFolder.CommonApplicationData, AppPath.BraneTroProduct21Name);
        }

        public static void SetLocalUserAppDataEnvVariable()
        {
            // Publishes the per-user data folder to this process as TSLABAPPDATA. The AppUtils
            // static constructor calls it, so the value reflects any override set before AppUtils
            // is first touched.
            Environment.SetEnvironmentVariable("TSLABAPPDATA", GetLocalUserAppData20Path());
        }


        /// <summary>
        /// When not null, replaces every special-folder lookup. Only SetSpecialFolderToCurrent sets
        /// it, and nothing resets it.
        /// </summary>
        private static string s_replaceSpecialFolder;

        // Это особый хак для того чтобы при открытии проекта не требоваля админские права.
        public static void SetSpecialFolderToCurrent()
        {
            // From now on GetSpesialFolderPath returns the application folder for every folder and
            // product name.
            s_replaceSpecialFolder = ApplicationFolder;
        }

        public static string GetSpesialFolderPath(Environment.SpecialFolder folder, string productName = AppPath.BraneTroProductName)
        {
            // The override ignores both arguments, so all data folders collapse into the
            // application folder.
            if (s_replaceSpecialFolder != null)
            {
                return s_replaceSpecialFolder;
            }
            var name = string.Empty;
            // The path is built only when an entry, calling or executing assembly is found.
            var assembly = GetAssembly();
            if (assembly != null)
            {
                name = Path.Combine(Environment.GetFolderPath(folder), Path.Combine(AppPath.BraneTroCompanyName, productName));
            }
            if (string.IsNullOrEmpty(name))
            {
                // Fallback when no path was built: uses the 2.0 product segment whatever
                // productName was passed.
                name = Path.Combine(Environment.GetFolderPath(folder), Path.Combine(AppPath.BraneTroCompanyName, AppPath.BraneTroProductName));
            }
            // Creating the folder on every call lets callers write into the returned path at once.
            // A failure to create it propagates as an exception.
            CheckAndCreateDirectory(name);
            return name;
        }

        internal static Assembly GetAssembly()
        {
            // Tries the entry assembly first, then the calling assembly, then the executing one.
            return Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly() ?? Assembly.GetExecutingAssembly();
        }

        private static void CheckAndCreateDirectory(string path)
        {
            var dirInfo = new DirectoryInfo(path);
            CheckAndCreateDirectory(dirInfo);
        }

        private static void CheckAndCreateDirectory(DirectoryInfo dirInfo)
        {
            Debug.Assert(dirInfo != null);
            // Recurses up through parents until one exists, then creates each missing level on the
            // way back down, outermost first.
            if (dirInfo.Exists == false)
            {
                // Check parent dir
                CheckAndCreateDirectory(dirInfo.Parent);
                // Create current dir
                dirInfo.Create();
            }
        }

        public static string GetCompanyName(this Assembly assembly)
        {
            var companyName = string.Empty;
            // Inherited attributes are included and only the first match is read. An assembly
            // without one yields an empty string, not null.
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                var companyAttribute = attributes[0] as AssemblyCompanyAttribute;
                if (companyAttribute != null)
                {
                    companyName = companyAttribute.Company;
                }
            }
            return companyName;
        }

        public static string GetProductName(this Assembly assembly)
        {
            var productName = string.Empty;
            // Same pattern as GetCompanyName, applied to the product attribute.
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                var productAttribute = attributes[0] as AssemblyProductAttribute;
                if (productAttribute != null)
                {
                    productName = productAttribute.Product;
                }
            }
            return productName;
        }

    }
}
