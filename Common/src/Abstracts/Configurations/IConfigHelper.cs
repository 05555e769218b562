/*
 * Declares the configuration contract: read a core internal config, save a language setting, and
 * register, read and save JSON-file option sections identified by a string key and option type.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace Common.Abstracts.Configurations
{
    public interface IConfigHelper
    {
        FenrinixInternalConfig GetConfigCoreAsync();

        void SaveLangConfigAsync(string lang);

        void AddJsonFileConfig<TOption>(string key, string path, bool optional = false, Encoding encoding = null) where TOption : class;

        TOption GetJsonFileConfigAsync<TOption>(string key) where TOption : class;

        void SaveJsonFileConfigAsync<TOption>(string key, Action<TOption> optionSetter, string newFilePath, Func<JObject> optionCreater, Encoding encoding = null) where TOption : class;
    }
}
