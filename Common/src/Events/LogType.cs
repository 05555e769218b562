namespace Common.Events
{
    /// <summary>
    /// 日志打印事件，可以参考各设备的Event实现
    /// 函数传递消息给ui显示,包括后续的保存日志
    /// </summary>
    public enum LogType
    {  /// <summary> 主要是错误信息,但也有一些提示信息会用到temp 红色 因为这个属性是页面的状态属性,后续可以重构实现一个notify消息组件 </summary>
        /// <summary>
        /// Values start at 1; the numbers are kept explicit so stored or compared values stay
        /// stable.
        /// </summary>
        Red = 1,
        /// <summary> 主要是警告信息,但也有一些提示信息会用到temp 黄色</summary>
        Yellow = 2,
        /// <summary> 紫色 废弃 </summary>
        Purple = 3,
        /// <summary> 绿色 废弃 </summary>
        DarkGreen = 4,

        /// <summary> 低层发的TX消息直接发到ui线程展示 蓝色 </summary>
        TX = 5,
        /// <summary> 蓝色 蓝色 废弃 消息发出异常走的这个</summary>
        Other = 6,
    }
}
