using Newtonsoft.Json.Linq;

namespace Common.Abstracts.Configurations
{
    /// <summary>
    /// Settings kept in config.json; a missing or empty file deserializes to null rather than an
    /// empty object.
    /// </summary>
    public class FenrinixInternalConfig
    {
        public string Lang { get; set; }
        public string DevType { get; set; }
        public JObject AdditionInfo { get; set; }
    }
}
