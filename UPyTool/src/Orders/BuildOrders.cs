/*
 * Assembles the byte frames of the order protocol. Each public builder picks a command byte and
 * its 16-bit fields and passes them to Frame, which adds the complement byte, the fields, any
 * payload and a CRC16 from SoftCRC16. Requests use ASCII digit commands ('1', '6', '7', '8', '3').
 * Acknowledgements use 0xB_ and errors use 0xF_, with the same low digit as the request.
 */
using HslCommunication.Serial;
using System;
using System.Collections.Generic;
using System.Text;

namespace UPyTool.Orders
{
    /// <summary>
    /// Builds the frames that OrderResult.parseOrderResult decodes: the command byte, its
    /// complement, little-endian 16-bit fields, an optional payload, then the CRC16.
    /// </summary>
    public static class BuildOrders
    {
        private static byte[] Frame(byte cmd, ushort[] fields, byte[] payload = null)
        {
            // The second byte is the bitwise complement of the command, e.g. 0x31 followed by
            // 0xCE, so a frame start can be checked by comparing the first two bytes.
            var frame = new List<byte> { cmd, (byte)~cmd };
            foreach (var field in fields)
                frame.AddRange(BitConverter.GetBytes(field));
            if (payload != null)
                frame.AddRange(payload);
            // CRC16 returns a new array with two CRC bytes appended, so a frame is 2 + 2 per field
            // + payload + 2 bytes: ToBuildConnect gives 6 bytes, ToBuildSingleAck gives 4.
            return SoftCRC16.CRC16(frame.ToArray());
        }

        /// <summary>The text's UTF-8 bytes in a zero-padded payload of at least size bytes.</summary>
        private static byte[] Payload(ushort size, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Text longer than size is kept whole rather than cut: size 4 with "ab" gives 61 62 00
            // 00, while size 1 with "ab" gives 61 62.
            var payload = new byte[Math.Max(size, bytes.Length)];
            Array.Copy(bytes, payload, bytes.Length);
            return payload;
        }

        public static byte[] ToBuildConnect(ushort talkLength) => Frame((byte)'1', new[] { talkLength });

        public static byte[] ToBuildConnectAck(ushort talkLength) => Frame(0xB1, new[] { talkLength });

        public static byte[] ToBuildConnectError(ushort errorCode) => Frame(0xF1, new[] { errorCode });

        /// <summary>
        /// The fields are the payload length and a zero, so the whole frame is 8 bytes plus the
        /// payload.
        /// </summary>
        public static byte[] ToBuildSingleData(byte[] payload) => Frame((byte)'6', new[] { (ushort)payload.Length, (ushort)0 }, payload);

        public static byte[] ToBuildSingleData(ushort size, string text) => ToBuildSingleData(Payload(size, text));

        public static byte[] ToBuildSingleAck() => Frame(0xB6, new ushort[0]);

        public static byte[] ToBuildSingleError(ushort errorCode) => Frame(0xF6, new[] { errorCode });

        public static byte[] ToBuildDatasStart(ushort fmSum) => Frame((byte)'7', new[] { fmSum });

        public static byte[] ToBuildDatasStartAck(ushort fmSum) => Frame(0xB7, new[] { fmSum });

        public static byte[] ToBuildDatasStartError(ushort errorCode) => Frame(0xF7, new[] { errorCode });

        /// <summary>
        /// Also 8 bytes plus the payload, but the first field carries fmNum and the payload length
        /// moves to the second.
        /// </summary>
        public static byte[] ToBuildDatas(ushort fmNum, byte[] payload) => Frame((byte)'8', new[] { fmNum, (ushort)payload.Length }, payload);

        public static byte[] ToBuildDatasAck(ushort fmNum) => Frame(0xB8, new[] { fmNum });

        public static byte[] ToBuildDatasError(ushort errorCode, ushort fmNum) => Frame(0xF8, new[] { errorCode, fmNum });

        public static byte[] ToBuildDatasStop() => Frame((byte)'3', new ushort[0]);

        public static byte[] ToBuildDatasStopAck() => Frame(0xB3, new ushort[0]);
    }
}
