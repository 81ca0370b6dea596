/*
 * Holds application-wide helpers centred on running background work. QueueUserWorkItem hands a
 * lambda to TaskProfiler.StartNewEx. That lambda calls the replaceable ProcessNewTask delegate,
 * whose default runs the action and wraps any exception with the task name. The static constructor
 * installs that default and publishes the user data folder in an environment variable, so the
 * first touch of this class also creates that folder. Date helpers read DateTimeUtils.Now, so a
 * test clock shifts them too. The rest are self-contained string, hashing and reflection helpers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BraneTro.Utils.Profiling;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.ExceptionServices;


namespace BraneTro.Utils
{
    public static class AppUtils
    {
        /// <summary>
        /// Signature of the hook that runs each queued action; the string is the task name used in
        /// error messages.
        /// </summary>
        public delegate void ProcessNewTaskDlg(Action action, string taskName);


        /// <summary>Версия программы</summary>
        private static Version s_appVersion;

        /// <summary>
        /// Public and writable, so the host can replace how every queued task runs. It starts as
        /// ProcessNewTaskImpl.
        /// </summary>
        public static ProcessNewTaskDlg ProcessNewTask;

        static AppUtils()
        {
            ProcessNewTask = ProcessNewTaskImpl;

            // Reading the data folder here creates it and sets TSLABAPPDATA once. A later
            // SetSpecialFolderToCurrent does not update the variable.
            AppPath.SetLocalUserAppDataEnvVariable();
        }

        public static void ClearTempFolder()
        {
            var tempFolder = new DirectoryInfo(AppPath.TempFolder);
            // A missing temp folder means there is nothing to clean.
            if (!tempFolder.Exists) return;
            // Only top-level files are removed; subfolders stay.
            var files = tempFolder.GetFiles();
            foreach (var f in files)
            {
                try
                {
                    f.Delete();
                }
                catch (Exception)
                {
                    // A file that cannot be deleted is skipped and noted in debug output, so the
                    // remaining files are still removed.
                    Debug.WriteLine("Cannot remove temp file " + f.Name);
                }
            }
        }

        public static bool Is64BitApp
        {
            get
            {
                return Environment.Is64BitProcess;
            }
        }

        public static string ProductName => string.Format("BraneTro ({0}:{1})", Version, ((Is64BitApp) ? "64bit" : "32bit"));

        public static Version Version
        {
            get
            {
                // Computed once from the entry assembly, then cached for the process.
                if (s_appVersion == null)
                {
                    var assembly = Assembly.GetEntryAssembly();
                    var assemblyName = assembly.GetName();
                    s_appVersion = assemblyName.Version;
                }
                return s_appVersion;
            }
        }

        public static string GetFormattedVersion(this Assembly assembly)
        {
            var formattedVersion = string.Empty;
            try
            {
                var version = assembly.GetName().Version;
                formattedVersion = string.Format("{0}.{1}.0.0", version.Major, version.Minor);
            }
            catch
            {
            }
            // Any failure while reading the version leaves the empty string.
            return formattedVersion;
        }

        public static AppThemes CurrentTheme { get; private set; }

        public static void SetCurrentTheme(AppThemes theme)
        {
            CurrentTheme = theme;
        }

        public static string MakeCorrectFileName(string name)
        {
            // Each character Windows forbids in file names becomes an underscore, so a:b/c? gives
            // a_b_c_. A null name throws.
            return name.Replace(':', '_').Replace('\\', '_').Replace('/', '_')
                       .Replace('<', '_').Replace('>', '_').Replace('*', '_')
                       .Replace('?', '_').Replace('"', '_').Replace('|', '_');
        }

        public static DateTime EndOfCurrentDay
        {
            get
            {
                var currentDateTime = DateTimeUtils.Now;
                // Built from DateTimeUtils.Now so the test clock applies. The time ends at
                // 23:59:59 with no milliseconds.
                return new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, 23, 59, 59);
            }
        }

        public static DateTime MidnightYesterday
        {
            get
            {
                var yesterdayDt = DateTimeUtils.Now.AddDays(-1);
                // Date drops the time, giving 00:00 of the previous day on the possibly shifted
                // clock.
                return yesterdayDt.Date;
            }
        }


        public static Task QueueUserWorkItem(Action action, TaskCreationOptions options = TaskCreationOptions.LongRunning)
        {
            // Unnamed tasks appear as Unknown in error messages.
            return QueueUserWorkItem(action, "Unknown", options);
        }

        [HandleProcessCorruptedStateExceptions]
        public static Task QueueUserWorkItem(Action action, string taskName, TaskCreationOptions options = TaskCreationOptions.LongRunning)
        {
            // ProcessNewTask is read when the task starts, not when it is queued, so a hook
            // swapped in between still applies.
            return TaskProfiler.StartNewEx(Task.Factory, () => ProcessNewTask(action, taskName), CancellationToken.None, options, TaskScheduler.Default);
        }

        public static Task QueueUserWorkItem(Action action, string taskName, CancellationToken cancelToken, TaskCreationOptions options = TaskCreationOptions.LongRunning)
        {
            // A null name becomes Unknown before the task is handed off.
            return QueueUserWorkItemProtected(action, taskName ?? "Unknown", cancelToken, options);
        }

        [HandleProcessCorruptedStateExceptions]
        private static Task QueueUserWorkItemProtected(Action action, string taskName, CancellationToken cancelToken, TaskCreationOptions options = TaskCreationOptions.LongRunning)
        {
            // The token goes to StartNewEx but not to the action, so a long action must watch for
            // cancellation through its own means.
            return TaskProfiler.StartNewEx(Task.Factory, () => ProcessNewTask(action, taskName), cancelToken, options, TaskScheduler.Default);
        }

        [HandleProcessCorruptedStateExceptions]
        private static void ProcessNewTaskImpl(Action action, string taskName)
        {
            try
            {
                action();
            }
            catch (Exception inner)
            {
                // The original exception stays as InnerException, and the message carries the
                // name: a task named Sync gives Task Sync error.
                throw new TaskWrapperException($"Task {taskName} error", inner);
            }
        }


        public static string EncryptDecrypt(string textToEncrypt)
        {
            // Null is treated as empty and gives an empty result.
            if (textToEncrypt == null) textToEncrypt = String.Empty;

            var textToEncryptBuilder = new StringBuilder(textToEncrypt);
            var encryptedTextBuilder = new StringBuilder(textToEncrypt.Length);

            for (var i = 0; i < textToEncrypt.Length; i++)
            {
                var c = textToEncryptBuilder[i];
                // XOR with the same value undoes itself, so calling the method twice returns the
                // original text.
                c ^= (char)129;
                encryptedTextBuilder.Append(c);
            }
            return encryptedTextBuilder.ToString();
        }
        /// <summary>
        /// Get attrubute from type
        /// </summary>
        /// <typeparam name="T">Attribute type</typeparam>
        /// <param name="type">Type witch we seek attribute</param>
        /// <returns>Founded attribute. Null if not found</returns>
        public static T GetAttribyte<T>(this Type type) where T : Attribute
        {
            if (type != null)
            {
                // Inherited attributes count. When several match, the first is returned; a null
                // type gives null.
                var attributes = type.GetCustomAttributes(typeof(T), true);
                if (attributes.Length > 0)
                {
                    return (T)attributes[0];
                }
            }
            return null;
        }

        public static int GetHashCode(string input)
        {
            using (var md5 = MD5.Create())
            {
                // MD5 is computed over the UTF-8 bytes, and the first four hash bytes are read as
                // an int in the machine's byte order. Equal input always gives equal output.
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToInt32(hash, 0);
            }
        }

        public static int GetHashCode32(string s)
        {
            // UTF-16 uses two bytes per char, so each Int32 read covers two characters.
            var b = Encoding.Unicode.GetBytes(s);
            if (b.Length % 4 > 0)
            {
                // An odd char count leaves a byte length of 2 mod 4. Two zero bytes of padding
                // keep the last Int32 read in range.
                var c = new byte[b.Length + 2];
                Array.Copy(b, c, b.Length);
                b = c;
            }
            var hash1 = 352654597;
            var hash2 = hash1;
            var i = 0;
            // Each pass consumes four chars: two go into hash1 and, if more remain, two into
            // hash2. For abc, pass one puts ab into hash1 and c plus padding into hash2, and
            // length drops to -1.
            for (var length = s.Length; length > 0; length -= 4)
            {
                var j = BitConverter.ToInt32(b, i);
                hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ j;

                // With two or fewer chars left, this pass has no data for hash2.
                if (length <= 2) break;

                var k = BitConverter.ToInt32(b, i + 4);
                hash2 = ((hash2 << 5) + hash2 + (hash2 >> 27)) ^ k;
                i += 8;
            }
            // An empty string skips the loop, so its result depends only on the starting values.
            return hash1 + (hash2 * 1566083941);
        }

        public static string GetDebugStackTrace(StackTrace s)
        {
            var sb = new StringBuilder();
            if (s.FrameCount > 0)
            {
                // Skips the first three frames and lists at most the next three. With a FrameCount
                // of 5, only frames 3 and 4 appear.
                for (var i = 3; i < 6 && i < s.FrameCount; i++)
                {
                    var stackFrame = s.GetFrame(i);
                    var mi = stackFrame.GetMethod();
                    // ReflectedType can be null for module-level methods; the line then holds only
                    // a dot and the method name.
                    var type = mi.ReflectedType;
                    sb.Append(type);
                    sb.Append(".");
                    sb.Append(mi.Name);
                    sb.AppendLine();
                }
            }
            else
            {
                sb.Append("Empty stack");
            }
            return sb.ToString();
        }

        public static T GetAttribute<T>(this Type t)
                where T : Attribute
        {
            // Unlike GetAttribyte, this throws AmbiguousMatchException when the type carries
            // several matching attributes.
            return Attribute.GetCustomAttribute(t, typeof(T)) as T;
        }

        public static T GetAttribute<T>(this PropertyInfo pi)
                where T : Attribute
        {
            return Attribute.GetCustomAttribute(pi, typeof(T)) as T;
        }

        public static string GetDescription(this Type type)
        {
            if (type != null)
            {
                // Returns the DescriptionAttribute text, or null when the type is null or has no
                // such attribute.
                var desc = Attribute.GetCustomAttribute(type, typeof(System.ComponentModel.DescriptionAttribute)) as
                           System.ComponentModel.DescriptionAttribute;
                if (desc != null) return desc.Description;
            }
            return null;
        }

        public static T GetAttribute<T>(this Assembly t)
                where T : Attribute
        {
            return Attribute.GetCustomAttribute(t, typeof(T)) as T;
        }

        public static string GetTypeName(string assemblyQualifiedName)
        {
            if (string.IsNullOrEmpty(assemblyQualifiedName)) return null;

            var assemblyInfo = assemblyQualifiedName.Split(',');
            // Text without a comma has no assembly part, so the result is null.
            if (assemblyInfo.Length < 2) return null;

            var qualifiedName = new StringBuilder();
            qualifiedName.Append(assemblyInfo[0].Trim()).Append(", ")
                         .Append(assemblyInfo[1].Trim());

            return qualifiedName.ToString();
        }

        public static string GetAssemblyName(string assemblyQualifiedName)
        {
            if (string.IsNullOrEmpty(assemblyQualifiedName)) return null;

            var assemblyInfo = assemblyQualifiedName.Split(',');
            if (assemblyInfo.Length < 2) return null;

            return assemblyInfo[1].Trim();
        }

        public static string NonversionedTypeName(this Type type)
        {
            // Same trimming as GetTypeName, applied to the type's own assembly-qualified name so
            // the version and key parts are dropped.
            if (type == null) return null;

            var assemblyQualifiedName = type.AssemblyQualifiedName;

            // AssemblyQualifiedName is null for generic type parameters, so they give null here.
            if (string.IsNullOrEmpty(assemblyQualifiedName)) return null;

            var assemblyInfo = assemblyQualifiedName.Split(',');

            if (assemblyInfo.Length < 2) return null;

            var qualifiedName = new StringBuilder();
            qualifiedName.Append(assemblyInfo[0].Trim()).Append(", ")
                         .Append(assemblyInfo[1].Trim());

            return qualifiedName.ToString();
        }


        public static Tuple<string, double> GetDefaultFontValue()
        {
            // Fixed default: Tahoma at size 12.
            var fontName = "Tahoma";
            var fontSize = 12d;
            return new Tuple<string, double>(fontName, fontSize);
        }
    }
}
