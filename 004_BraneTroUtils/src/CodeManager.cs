/*
 * Names, locates, cleans and loads the files of one piece of dynamically compiled code. The
 * constructor builds a file base from the template, the UTC time to the millisecond and a
 * process-wide counter. The .cs and .dll paths in the temp folder are derived from that base.
 * RebuildRequired compares the dll's last write time with the given dependency times. When a
 * rebuild is due it clears old files, and it switches to a new file base if some file could not be
 * deleted. LoadAssembly then loads the compiled result either from its path or from raw bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;

namespace BraneTro.Utils
{ 
    /// <summary>
    /// Отвечает за всю работу с динамически генерируемым кодом и соответствующими ему файлами: именование файлов, очистка мусорных файлов,
    /// определенее времени последней записи файла
    /// </summary>
    [Serializable]
    public sealed class CodeManager
    {
        // По требованию 0000246: [Скрипт]+[Компиляция] Нужно дописывать и мусор
        // в расширении загрузчика приходят случайно перепутанные dll из разных папок => для отладки и поиска мусора дописываем время, чтоб точно не совпадало с тем что было раньше 
        private static int s_counter;

        /// <summary>
        /// Caller-supplied prefix that every generated file base starts with.
        /// </summary>
        private readonly string m_fileTemplate;

        public CodeManager(string fileTemplate)
        {
            m_fileTemplate = fileTemplate;
            GenerateFileName();
        }

        /// <summary>
        /// The base has the shape template-yyyy-MM-dd-HH-mm-ss-fff-N in UTC. Interlocked keeps N
        /// distinct across threads, so two instances created in the same millisecond still differ.
        /// </summary>
        private void GenerateFileName()
            => FileBase = m_fileTemplate + "-" + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff") + "-" +
                                                       Interlocked.Increment(ref s_counter).ToString();
        /// <summary>
        /// Префикс для имен файлов, без расширения.
        /// </summary>
        public string FileBase { get; private set; }

        /// <summary>
        /// Полный путь к имени файла с борцовской сборкой.
        /// </summary>
        public string AssemblyFileName
        {
            // Computed on each read, so it follows FileBase after Clear regenerates it.
            get {return Path.Combine(AppPath.TempFolder, FileBase + ".dll");}
        }

        /// <summary>
        /// Имя нашей динамической сборки.
        /// </summary>
        public AssemblyName AssemblyName
        {
            // Named by the file base, without the folder and extension of AssemblyFileName.
            get {return new AssemblyName(FileBase + ", Version=0.0.0.0, Culture=neutral, PublicKeyToken=null");}
        }

        /// <summary>
        /// Полный путь к имени файла с исходным кодом.
        /// </summary>
        public string CodeName
        {
            get {return Path.Combine(AppPath.TempFolder, FileBase + ".cs");}
        }

        /// <summary>
        /// Удаляет мусор, связанный с нашим именем файла.
        /// </summary>
        public void Clear()
        {
            var di = new DirectoryInfo(AppPath.TempFolder);
            if (!di.Exists) return;
            bool pdbLocked = false;
            // Matches every temp file that starts with FileBase, whatever its extension.
            foreach (var file in di.GetFiles(FileBase + "*"))
            {
                // Symbol files are never deleted here and count as locked.
                if (file.Extension == ".pdb") pdbLocked = true;
                else
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                        // A file that cannot be deleted, for example one still in use, also counts
                        // as locked.
                        pdbLocked = true;
                    }
                }
            }
            // A fresh FileBase lets the next build write new files instead of colliding with the
            // leftovers.
            if(pdbLocked) GenerateFileName();
        }

        /// <summary>
        /// Определяет, требуется ли пересборка - то есть есть ли неактуальный файл с борцовской сборкой.
        /// </summary>
        /// <param name="dependencies">Массив времен последней записи dll-ки и исходного кода.</param>
        /// <returns>true, если необходима пересборка.</returns>
        public bool RebuildRequired(DateTime[] dependencies, bool externalFlag)
        {
            DateTime dllFileLastWriteTime;
            var assemblyGenerator = Locator.Current.GetInstance<IAssemblyGenerator>();
            // If the dll's last write time cannot be read, a build is needed, and nothing is
            // cleared.
            if (!assemblyGenerator.TryGetLastWriteTime(this.AssemblyFileName, out dllFileLastWriteTime))
                return true;

            // Rebuild when forced or when any dependency is newer: a dll written at 10:00 with a
            // source changed at 10:05 gives true. Empty dependencies without the flag give false.
            var result = externalFlag || dependencies.Any(depTime => dllFileLastWriteTime < depTime);
            if (result)
            {
                // Clear may change FileBase, so read AssemblyFileName and CodeName only after this
                // call.
                Clear();
            }
            return result;
        }

        /// <summary>
        /// Загружает сборку, соответствующую успешной компиляции (т.е. когда нет перечня ошибок).
        /// </summary>
        /// <param name="compilerResult">Результат компиляции.</param>
        /// <param name="useAssemblyLoad">Нужно ли загружать сборку из файла или из массива байт.</param>
        /// <returns>Сборка со сгенерированным кодом.</returns>
        public Assembly LoadAssembly(CompilerResult compilerResult, bool useAssemblyLoad)
        {
            try
            {
                // The file route loads from AssemblyLocation. The byte route loads RawAssembly
                // together with RawSymbolStore.
                if (useAssemblyLoad)
                    return Assembly.LoadFile(compilerResult.AssemblyLocation);
                return Assembly.Load(compilerResult.RawAssembly, compilerResult.RawSymbolStore);
            }
            catch (Exception)
            {
                // Any load error is swallowed, so callers get null and must check for it.
                return null;
            }
        }
    }
}
