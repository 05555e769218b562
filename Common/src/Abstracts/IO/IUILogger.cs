/*
 * Declares separate sinks for transmitted, received, other and log text, each passed with a
 * length, plus an error entry carrying an exception and optional hex text.
 */
using System;

namespace Common.Abstracts.IO
{
    /// <summary>
    /// 实现此接口来自定义实现收发窗体的展示和本地日志记录
    /// </summary>
    public interface IUILogger
    {
        void Tx(string content, int length);

        void Rx(string content, int length);

        void Other(string content, int length);

        void Log(string content, int length);

        void Error(string content, Exception exception, string hexContent = null);
    }
}
