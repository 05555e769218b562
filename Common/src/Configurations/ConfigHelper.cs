/*
 * Loads and saves JSON settings under the config directory. The main settings file is read once in
 * the background and cached, and other files are registered by key, each with its own loader that
 * reads on a background task. Reads block on the current load task, while saves write the file and
 * then replace that task with a fresh load, so a later read sees what was written. Registering a
 * key again replaces its loader.
 */
using Common.Abstracts.Configurations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Common.Configurations
{
    public class ConfigHelper : IConfigHelper
    {
        public ConfigHelper()
        {
            // CONFIG_DIR is relative, so the folder is made under the process's current directory.
            if (!Directory.Exists(CONFIG_DIR))
            {
                Directory.CreateDirectory(CONFIG_DIR);
            }
            // Loading starts here, so the first read only waits if the file is still being read.
            loadConfigFileTask = LoadConfigAsync();
            extendedConfigFileTask = new ConcurrentDictionary<string, IExtendedConfigTask>();
        }

        public const string CONFIG_DIR = "config";
        private const string CONFIG_CONFIG_PATH = "config.json";

        private Task<FenrinixInternalConfig> loadConfigFileTask;
        private ConcurrentDictionary<string, IExtendedConfigTask> extendedConfigFileTask;

        /// <summary>
        /// Creates an empty config.json when none exists; an empty file reads as an empty config.
        /// </summary>
        private Task<FenrinixInternalConfig> LoadConfigAsync()
        {
            return Task.Run(() =>
            {
                var path = Path.Combine(CONFIG_DIR, CONFIG_CONFIG_PATH);
                if (!File.Exists(path))
                    File.Create(path).Dispose();
                // The main file uses GB2312 both here and in SaveInternlConfigFile, so reads and
                // writes match.
                return JsonConvert.DeserializeObject<FenrinixInternalConfig>(File.ReadAllText(path, Encoding.GetEncoding("GB2312"))) ?? new FenrinixInternalConfig();
            });
        }

        private void SaveInternlConfigFile(FenrinixInternalConfig configObj)
        {
            // Written indented, unlike the key-registered files, which are written without
            // formatting.
            File.WriteAllText(Path.Combine(CONFIG_DIR, CONFIG_CONFIG_PATH), JsonConvert.SerializeObject(configObj, Formatting.Indented),
                Encoding.GetEncoding("GB2312"));
        }

        public FenrinixInternalConfig GetConfigCoreAsync()
        {
            // Blocks until the load ends and rethrows its exception if it failed; until a save
            // reloads, every call returns the same object, so callers share it.
            return loadConfigFileTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Writes the file first, then restarts the load, so later reads see what was saved.
        /// </summary>
        public void SaveLangConfigAsync(string lang)
        {
            // The cached object is changed in place before writing, so other holders of it see the
            // new language at once.
            var obj = GetConfigCoreAsync();
            obj.Lang = lang;
            SaveInternlConfigFile(obj);
            loadConfigFileTask = LoadConfigAsync();
        }

        /// <summary>
        /// Same order as SaveLangConfigAsync: change the cached object, write, then reload.
        /// </summary>
        public void SaveDevTypeConfigAsync(string devType)
        {
            var obj = GetConfigCoreAsync();
            obj.DevType = devType;
            SaveInternlConfigFile(obj);
            loadConfigFileTask = LoadConfigAsync();
        }

        public void AddJsonFileConfig<TOption>(string key, string path, bool optional = false, Encoding encoding = null)
            where TOption : class
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException(message: "Can not be null or empty", paramName: nameof(key));
            if (string.IsNullOrEmpty(value: path))
                throw new ArgumentException(message: "Can not be null or empty", paramName: nameof(path));
            // Paths are relative to the config directory.
            var builderPath = Path.Combine(CONFIG_DIR, path);
            // A required file that is missing throws here, while a missing optional file is
            // allowed and later loads as null.
            if (!File.Exists(path: builderPath))
            {
                if (!optional)
                    throw new FileNotFoundException(builderPath);
            }
            var newLoadTask = new ExtendedConfigTask<TOption>(builderPath, encoding, optional);
            // Registering an existing key replaces its loader; the old one is dropped.
            extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) => { return newLoadTask; });
        }

        public TOption GetJsonFileConfigAsync<TOption>(string key) where TOption : class
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException(message: "Can not be null or empty", paramName: nameof(key));
            if (extendedConfigFileTask.TryGetValue(key, out IExtendedConfigTask extendedTask))
            {
                // The type check runs inside the async GetOption, so a mismatch comes back through
                // the task and GetResult rethrows it.
                return extendedTask.GetOption<TOption>().GetAwaiter().GetResult();
            }
            throw new KeyNotFoundException("Can not find config file " + key);
        }

        public void SaveJsonFileConfigAsync<TOption>(string key, Action<TOption> optionSetter, string newFilePath,
            Func<JObject> optionCreater, Encoding encoding = null) where TOption : class
        {
            // optionCreater is checked only when a new object is needed: for an unregistered key,
            // or a registered one whose file loaded as null.
            JObject Create()
            {
                if (optionCreater == null)
                    throw new ArgumentNullException(message: "Can not be null or empty", paramName: nameof(optionCreater));
                return optionCreater.Invoke();
            }
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException(message: "Can not be null or empty", paramName: nameof(key));
            if (optionSetter == null)
                throw new ArgumentNullException(message: "Can not be null or empty", paramName: nameof(optionSetter));

            if (extendedConfigFileTask.TryGetValue(key, out IExtendedConfigTask extendedTask))
            {
                var option = GetJsonFileConfigAsync<TOption>(key);
                // An optional file that was missing loads as null; the created object is written
                // instead, and optionSetter is not called.
                if (option == null)
                {
                    extendedTask.SetOption(Create()).GetAwaiter().GetResult();
                    return;
                }
                // The setter changes the loaded object itself, which is then written and reloaded.
                optionSetter.Invoke(option);
                extendedTask.SetOption(option).GetAwaiter().GetResult();
                return;
            }
            else
            {
                var jObject = Create();
                // Example: key ports with no newFilePath gives ports.json inside the config
                // directory.
                var path = Path.Combine(CONFIG_DIR, !string.IsNullOrEmpty(newFilePath) ? newFilePath : key + ".json");
                // Registered as required, so the load the constructor starts can fail while the
                // file does not exist yet; SetOption below writes the file and replaces that load.
                var newLoadTask = new ExtendedConfigTask<TOption>(path, encoding, false);
                extendedConfigFileTask.AddOrUpdate(key, newLoadTask, (k, v) => { return newLoadTask; });
                newLoadTask.SetOption(jObject).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Holds one file's path, encoding and current load task for a fixed type T.
        /// </summary>
        private class ExtendedConfigTask<T> : IExtendedConfigTask where T : class
        {
            public ExtendedConfigTask(string filePath, Encoding encoding, bool optional)
            {
                if (string.IsNullOrEmpty(filePath))
                    throw new ArgumentException("message", nameof(filePath));
                // Without an encoding the file is read and written as UTF-8 with no byte order mark.
                this.encoding = encoding ?? new UTF8Encoding(false);
                this.filePath = filePath;
                this.optional = optional;
                // The first load starts at construction; SetOption replaces it after each write.
                loadTask = Task.Run(LoadConfigAsync);
            }

            public Task<T> loadTask { get; set; }

            public Encoding Encoding => encoding;

            public async Task<TOption> GetOption<TOption>() where TOption : class
            {
                // Allowed when TOption is T or a base class of T; IsSubclassOf is false for
                // interfaces, so asking for an interface that T implements throws.
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    return (await loadTask) as TOption;
                }
                throw new Exception($"{typeof(TOption).FullName} can not cast to {typeof(T).FullName}");
            }

            public async Task SetOption<TOption>(TOption option) where TOption : class
            {
                if (typeof(T) == typeof(TOption) || typeof(T).IsSubclassOf(typeof(TOption)))
                {
                    // The write is awaited before loadTask is replaced, so the new load reads the
                    // written text.
                    await Task.Run(() => { File.WriteAllText(filePath, JsonConvert.SerializeObject(option), encoding); });
                    loadTask = Task.Run(LoadConfigAsync);
                    return;
                }
                throw new Exception($"{typeof(TOption).FullName} can not cast to {typeof(T).FullName}");
            }

            /// <summary>
            /// Writes any JSON object with no type check against T; the next load then deserializes
            /// it as T.
            /// </summary>
            public async Task SetOption(JObject option)
            {
                if (option == null)
                    throw new Exception("option can not be null!");
                await Task.Run(() => { File.WriteAllText(filePath, JsonConvert.SerializeObject(option), encoding); });
                loadTask = Task.Run(LoadConfigAsync);
            }

            private Task<T> LoadConfigAsync()
            {
                return Task.Run(() =>
                {
                    // A missing required file faults the load task, so GetOption rethrows; a
                    // missing optional file gives null.
                    if (!File.Exists(filePath))
                    {
                        if (!this.optional)
                            throw new FileNotFoundException(filePath);
                        return default(T);
                    }
                    // An empty file deserializes to null, as a missing optional one does.
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath, encoding));
                });
            }

            private readonly string filePath;
            private readonly bool optional;
            public Encoding encoding;
        }

        /// <summary>
        /// Lets one dictionary hold loaders of different types, with the type chosen at each call.
        /// </summary>
        private interface IExtendedConfigTask
        {
            Encoding Encoding { get; }

            Task<TOption> GetOption<TOption>() where TOption : class;

            Task SetOption<TOption>(TOption option) where TOption : class;

            Task SetOption(JObject option);
        }
    }
}
