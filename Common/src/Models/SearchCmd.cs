/*
 * Three-string JSON payload: Newtonsoft maps Ver, SearchMsg and DevType to the upper-case keys
 * VER, MSG and TYPE when writing or reading it.
 */
using Newtonsoft.Json;

namespace Common.Models
{
    public class SearchCmd
    {
        /// <summary>
        ///     版本
        /// </summary>
        [JsonProperty("VER")]
        public string Ver { get; set; }

        /// <summary>
        ///     搜素信息
        /// </summary>
        [JsonProperty("MSG")]
        public string SearchMsg { get; set; }
        /// <summary>
        ///     设置类型
        /// </summary>
        [JsonProperty("TYPE")]
        public string DevType { get; set; }

    }

}
