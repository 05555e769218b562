/*
 * Extension methods that render bytes as upper-case two-digit hex separated by single spaces, for
 * either an array range or a span.
 */
using System;
using System.Linq;
using System.Text;

namespace Common.Util
{
    public static class ByteArrayUtil
    {
        /// <summary>
        /// 将数组转成16进制的字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToHexString(this byte[] bytes, int index = 0, int? length = null)
        {
            // Formats length bytes starting at index, or to the end when length is null: {0x0A,
            // 0xFF, 0x01} with index 1 gives "FF 01". Null or empty input gives "", while a range
            // outside the array makes Slice throw ArgumentOutOfRangeException.
            if (bytes == null || !bytes.Any())
            {
                return string.Empty;
            }
            ReadOnlySpan<byte> span;
            if (!length.HasValue)
            {
                span = new ReadOnlySpan<byte>(bytes).Slice(index);
            }
            else
            {
                span = new ReadOnlySpan<byte>(bytes).Slice(index, length.Value);
            }
            StringBuilder sb = new StringBuilder(bytes.Length * 3);
            for (int i = 0; i < span.Length; i++)
            {
                //byte 0xff 转2位16进制，不足两位补0
                sb.Append(span[i].ToString("X2"));
                sb.Append(' ');
            }
            // Each byte is followed by a space, so the last one is trimmed off.
            return sb.ToString().TrimEnd(' ');
        }

        /// <summary>
        /// Gives the same output for a span; a default span is empty, so it also yields "".
        /// </summary>
        public static string ToHexString(this ReadOnlySpan<byte> bytes)
        {
            if (bytes == default(ReadOnlySpan<byte>) || bytes.IsEmpty)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(bytes.Length * 3);
            for (int i = 0; i < bytes.Length; i++)
            {
                //byte 0xff 转2位16进制，不足两位补0
                sb.Append(bytes[i].ToString("X2"));
                sb.Append(' ');
            }
            return sb.ToString().TrimEnd(' ');
        }
    }
}
