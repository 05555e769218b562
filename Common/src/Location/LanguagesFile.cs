/*
 * Maps a .lang JSON file, whose "strings" object holds key-to-text pairs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.Location
{
    public class LanguagesFile
    {
        [JsonProperty("strings")]
        public JObject Strings { get; set; }
    }

}
