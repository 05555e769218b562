/*
 * Loads a language table from Languages/<culture>.lang, answers lookups from it, and pushes
 * culture changes to registered IChangeLocation objects. The constructor loads the thread's
 * current UI culture. Later ChangeLocation calls reload the table, notify listeners, then save the
 * culture name through IConfigHelper.
 */
using Common.Abstracts;
using Common.Abstracts.Configurations;
using Common.Abstracts.Location;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Common.Location
{
    internal class MutiLanguageResourceManager : IResourceManager
    {
        /// <summary>
        /// Keyed by ResourceIndex, so at most one listener per index; the container wrapper adds
        /// each resolved IChangeLocation here.
        /// </summary>
        private ConcurrentDictionary<int, IChangeLocation> changeLocationObjs;
        private readonly ISimpleLogger logger;
        private readonly IConfigHelper configHelper;
        private CultureInfo currentCulture;
        private Encoding encoding = Encoding.UTF8;
        private Dictionary<string, string> langObjs;
        /// <summary>
        /// False while the constructor's first ChangeLocation runs, so loading the startup culture
        /// does not write it back to the config.
        /// </summary>
        private bool inited = false;

        public MutiLanguageResourceManager(ISimpleLogger logger, IConfigHelper configHelper)
        {
            changeLocationObjs = new ConcurrentDictionary<int, IChangeLocation>();
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            ChangeLocation(Thread.CurrentThread.CurrentUICulture);
            inited = true;
        }

        /// <summary>
        /// Falls back to the key itself when no table is loaded or the key is absent, so a missing
        /// translation shows its key.
        /// </summary>
        public string GetString(string key)
        {
            if (langObjs != null && langObjs.TryGetValue(key, out var str))
            {
                return str;
            }
            return key;
        }

        public void AddChangeLocation(IChangeLocation changeLocation)
        {
            changeLocationObjs.AddOrUpdate(changeLocation.ResourceIndex, changeLocation, (k, v) =>
            {
                return changeLocation;
            });
        }

        public void RemoveChangeLocation(IChangeLocation changeLocation)
        {
            _ = changeLocationObjs.TryRemove(changeLocation.ResourceIndex, out _);
        }

        public void CleanChangeLocation()
        {
            changeLocationObjs.Clear();
        }

        public void ChangeLocation(CultureInfo culture)
        {
            try
            {
                var type = culture.ToString();
                currentCulture = culture;
                // A culture without its own file falls back by substring: en-GB with no en-GB.lang
                // loads en.lang. Any other missing culture keeps its full name, the read below
                // throws, and the catch logs it while the previous table stays loaded.
                if (!File.Exists(Path.Combine("Languages", string.Format($"{culture}.lang"))))
                {
                    if (culture.ToString().Contains("en"))
                    {
                        type = "en";
                    }
                    else if (culture.ToString().Contains("zh"))
                    {
                        type = "zh";
                    }
                }


                var dynObj = JsonConvert.DeserializeObject<LanguagesFile>(File.ReadAllText(Path.Combine("Languages", type + ".lang"), encoding));
                langObjs = dynObj.Strings.ToObject<Dictionary<string, string>>();
                // Listeners run only after the new table is in place, so their GetString calls see
                // the new strings; a failing listener is logged and the rest still run.
                foreach (var obj in changeLocationObjs.Values)
                {
                    try
                    {
                        obj.ChangeLocation(culture);
                    }
                    catch (Exception e)
                    {
                        logger.Warning($"{obj.GetType()} change location failed!", exception: e);
                    }
                }
                if (inited)
                {
                    configHelper.SaveLangConfigAsync(culture.ToString());
                }
            }
            catch (Exception e)
            {
                logger.Error("ChangeLocation:", e);
            }

        }

    }
}
