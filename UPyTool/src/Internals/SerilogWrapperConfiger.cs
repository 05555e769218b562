/*
 * Extends a given Serilog configuration with two sub-loggers that each record every level from
 * Verbose up, but keep only events whose "group" property is a scalar listed in their filter
 * array. Events grouped under VA_TransFilters go to logs/VA_Trans.log, and those under
 * VS_TransFilters go to logs/VP_Trans.log. Both files roll daily, cap each file at 3145728 bytes
 * and share one output template. The same configuration object is returned for further chaining.
 */
using Common.Abstracts;
using Serilog;
using System;
using System.IO;
using System.Linq;

namespace UPyTool.Internals
{
    class SerilogWrapperConfiger : ISerilogWrapperConfiger
    {
        #region 变量
        /// <summary>
        /// Writes a millisecond timestamp with UTC offset, a three-letter upper-case level, all
        /// properties as JSON, then the message with strings unquoted.
        /// </summary>
        private const string LOG_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] {Message:lj}{NewLine}{Exception}";

        private string[] VA_TransFilters = new string[] { "VA_Trans", "VirtualPcap" };

        private string[] VS_TransFilters = new string[] { "VS_Trans", "VitrulPort" };
        #endregion

        #region 方法
        LoggerConfiguration ISerilogWrapperConfiger.Config(LoggerConfiguration loggerConfiguration)
        {
            //配置日志格式、级别、日志记录器
            return loggerConfiguration.WriteTo.Logger(fileLogger =>
          {
              fileLogger
              .MinimumLevel.Verbose()
              .Filter.ByIncludingOnly(p => VA_TransFilters.Contains((p.Properties["group"] as Serilog.Events.ScalarValue)?.Value))
              .WriteTo.File(
                  Path.Combine("logs", "VA_Trans.log"),
                  fileSizeLimitBytes: 3145728,
                  // 记录一条消息的模板
                  outputTemplate: LOG_TEMPLATE,
                  // 每个日志文件保存的时间：天
                  rollingInterval: RollingInterval.Day,
                  // 是否开启共享模式（程序运行时，可以正常删除日志文件）
                  shared: true);
          })
                .WriteTo.Logger(fileLogger =>
                {
                    fileLogger
                    .MinimumLevel.Verbose()
                    .Filter.ByIncludingOnly(p => VS_TransFilters.Contains((p.Properties["group"] as Serilog.Events.ScalarValue)?.Value))
                    .WriteTo.File(
                        Path.Combine("logs", "VP_Trans.log"),
                        fileSizeLimitBytes: 3145728,
                        // 记录一条消息的模板
                        outputTemplate: LOG_TEMPLATE,
                        // 每个日志文件保存的时间：天
                        rollingInterval: RollingInterval.Day,
                        // 是否开启共享模式（程序运行时，可以正常删除日志文件）
                        shared: true);
                });
        }
        #endregion
    }
}
