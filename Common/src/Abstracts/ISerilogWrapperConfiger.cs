/*
 * Declares a hook that takes a Serilog LoggerConfiguration and returns the configuration to use.
 */
using Serilog;

namespace Common.Abstracts
{
    /// <summary>
    /// 负责Serilog初始化配置
    /// </summary>
    public interface ISerilogWrapperConfiger
    {
        LoggerConfiguration Config(LoggerConfiguration loggerConfiguration);
    }
}
