/*
 * Declares a logging facade with one method per level from Verbose to Fatal, each taking a message
 * and a group name with a default value. Error and Fatal require an exception, Warning takes one
 * optionally, and AddSensitive registers text marked as sensitive.
 */
using System;

namespace Common.Abstracts
{
    /// <summary>
    /// 自己包装一层接口
    /// 为了避免后续可能替换日志库而导致的接口变化 【反正也用不了多少次接口】
    /// 为了使用上更舒服   【log.Debug(msg,detail)】
    /// </summary>
    public interface ISimpleLogger
    {
        void AddSensitive(string constent);

        void Verbose(string message, string group = "DefaultVerbose");

        void Debug(string message, string group = "DefaultDebug");

        void Information(string message, string group = "DefaultInformation");

        void Warning(string message, string group = "DefaultInformation", Exception exception = null);

        void Error(string message, Exception exception, string group = "DefaultError");

        void Fatal(string message, Exception exception, string group = "DefaultFatal");
    }
}
