/*
 * Immutable log entry created only through its static factories, each of which sets a fixed
 * LogType and copies the message into HexMessage.
 */
using System;

namespace Common.Events
{
    public class LogEventArgs
    {
        public string Message { get; }

        public string HexMessage { get; }

        public LogType Type { get; }

        public int Length { get; }

        /// <summary>
        /// Local clock when the instance was created, not when it is shown.
        /// </summary>
        public DateTime Time { get; }

        /// <summary>
        /// Private so an entry cannot be made without a factory; Length is stored as given and
        /// defaults to 0 in every factory.
        /// </summary>
        private LogEventArgs(string message, string hexMessage, LogType type, int length)
        {
            Message = message;
            Type = type;
            Time = DateTime.Now;
            HexMessage = hexMessage;
            Length = length;
        }
        public static LogEventArgs BuildRedLog(string message, int length = 0)
        {
            var eventArg = new LogEventArgs(message, message, LogType.Red, length);
            return eventArg;
        }

        public static LogEventArgs BuildYellowLog(string message, int length = 0)
        {
            var eventArg = new LogEventArgs(message, message, LogType.Yellow, length);
            return eventArg;
        }

        public static LogEventArgs BuildPurpleLog(string message, int length = 0)
        {
            var eventArg = new LogEventArgs(message, message, LogType.Purple, length);
            return eventArg;
        }

        public static LogEventArgs BuildDarkGreenLog(string message, int length = 0)
        {
            var eventArg = new LogEventArgs(message, message, LogType.DarkGreen, length);
            return eventArg;
        }

        public static LogEventArgs BuildOtherLog(string message, int length = 0)
        {
            var eventArg = new LogEventArgs(message, message, LogType.Other, length);
            return eventArg;
        }

        /// <summary>
        /// Same shape as the color factories, tagging the entry LogType.TX.
        /// </summary>
        public static LogEventArgs BuildTX(string message, int length = 0)
        {
            var eventArg = new LogEventArgs(message, message, LogType.TX, length);
            return eventArg;
        }
    }
}
