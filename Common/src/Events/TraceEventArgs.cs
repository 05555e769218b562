/*
 * Immutable trace entry built through static factories that tag it RX, Log, TX, Other or Error;
 * Time is the local clock at creation.
 */
using System;

namespace Common.Events
{
    public class TraceEventArgs
    {
        public string Message { get; }

        public string HexMessage { get; }

        public TraceType Type { get; }

        /// <summary>
        /// Caller-supplied count; nothing here checks it against the message, and it is 0 when
        /// omitted.
        /// </summary>
        public int Length { get; }

        public DateTime Time { get; }

        private TraceEventArgs(string message, string hexMessage, TraceType type, int length)
        {
            Message = message;
            Type = type;
            Time = DateTime.Now;
            HexMessage = hexMessage;
            Length = length;
        }

        /// <summary>
        /// Every factory except BuildError sets HexMessage to the same text as Message.
        /// </summary>
        public static TraceEventArgs BuildRx(string message, int length = 0)
        {
            var eventArg = new TraceEventArgs(message, message, TraceType.RX, length);
            return eventArg;
        }

        public static TraceEventArgs BuildLog(string message, int length = 0)
        {
            var eventArg = new TraceEventArgs(message, message, TraceType.Log, length);
            return eventArg;
        }

        public static TraceEventArgs BuildTx(string message, int length = 0)
        {
            var eventArg = new TraceEventArgs(message, message, TraceType.TX, length);
            return eventArg;
        }

        public static TraceEventArgs BuildOther(string message, int length = 0)
        {
            var eventArg = new TraceEventArgs(message, message, TraceType.Other, length);
            return eventArg;
        }

        /// <summary>
        /// The only factory with a separate hex text; when hexMessage is omitted, HexMessage is
        /// null while Message keeps the text.
        /// </summary>
        public static TraceEventArgs BuildError(string message, string hexMessage = null, int length = 0)
        {
            var eventArg = new TraceEventArgs(message, hexMessage, TraceType.Error, length);
            return eventArg;
        }
    }
}
