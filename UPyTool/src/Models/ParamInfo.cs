using Newtonsoft.Json;

namespace UPyTool.Models
{
    /// <summary>
    /// One parameter description in the device parameter tree, deserialized from JSON keys.
    /// </summary>
    public class ParamsInfo
    {
        /// <summary>
        /// 0  不可修改参数项
        /// 1 可修改参数项
        /// </summary>
        [JsonProperty("noset")]
        public int Noset { get; set; }
        /// <summary>
        /// 参数说明
        /// </summary>
        [JsonProperty("disc")]
        public string Disc { get; set; }
        /// <summary>
        ///0：整数 
        ///1：浮点数 
        ///2：布尔值 
        ///3：字符串
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// 0：浮点数/整数控件 
        //  1：复选框
        // 2：ComBox
        // 3 列表
        // 4列表带删除按钮
        // 5.全选框
        /// </summary>
        [JsonProperty("enum")]
        public int Enum { get; set; }
        /// <summary>
        /// 步进
        /// </summary>
        [JsonProperty("step")]
        public int Step { get; set; }
        /// <summary>
        /// 范围下限，上限拼接
        /// </summary>
        [JsonProperty("range")]
        public object[] Range { get; set; }

    }

    /// <summary>
    /// Leaf marker, where "myself" holds the leaf's own value as text.
    /// </summary>
    public class LeafInfo
    {
        [JsonProperty("myself")]
        public string Myself { get; set; }

    }

    /// <summary>
    /// Pairs a parameter's description with its position in the JSON tree.
    /// </summary>
    public class NodeInfo
    {
        /// <summary>
        /// json tree node level
        /// </summary>
        public string nodelevel { get; set; }
        /// <summary>
        /// "na": {
        ///"noset": 0,
        ///"disc": "不可见参数1",
        ///"type": 0,
        ///"range": [
        ///    0,
        ///    200
        ///],
        ///"enum": 0
        ///},
        /// </summary>
        public ParamsInfo ParamsInfo { get; set; }
    }
}
