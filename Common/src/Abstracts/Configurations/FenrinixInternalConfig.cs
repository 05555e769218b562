using Newtonsoft.Json.Linq;

namespace Common.Abstracts.Configurations
{
    /// <summary>
    /// Settings kept in config.json; a missing or empty file reads as an empty object.
    /// Built-in settings the tool reads at startup; the string fields are not parsed in this file.
    /// </summary>
    public class FenrinixInternalConfig
    {
        public string Lang { get; set; }
        /// <summary>
        /// 如 HF-A11,,DEMO
        /// </summary>
        public string DevType { get; set; }
        /// <summary> 
        /// 如 48899_FENRINIX-CJ706_FENRINIX-DR164_FENRINIX-M100_FENRINIX-TCP232-Ale_FENRINIX-TCP232-T2_FENRINIX-TCP232-T1_FENRINIX-TCP232-E2_FENRINIX-TCP232-E1_FENRINIX-WAY
        /// </summary>
        public string DevPorts { get; set; }
        /// <summary>
        /// 主窗体标题,如 H5SerialConfigHelper
        /// </summary>
        public string CustomTitle { get; set; }
        public JObject AdditionInfo { get; set; }
    }
}
