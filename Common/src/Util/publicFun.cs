/*
 * A mix of static helpers for hex text and bytes, a CRC over hex input, recursive .py file
 * collection, local IP listing, regex substring extraction, de-duplication, seconds-to-DateTime
 * conversion and reflection-based DataTable building. The methods work on their own, except that
 * CRCCalc parses its input through strToToHexByte. StringToHexString and HexStringToString share a
 * %-prefixed format, so one reverses the other. The hex helpers differ in letter case, zero
 * padding and separators, so pick the matching pair when converting back and forth.
 */
using Common.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Common.Util
{
    //扩展类
    public class publicFun
    {
        /// <summary>
        /// 字符串转16进制
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] strToToHexByte(string hexString)
        {
            // Strips spaces first, so "0A 1B" and "0A1B" both give {0x0A, 0x1B}.
            hexString = hexString.Replace(" ", "");
            // An odd digit count gets a trailing space so the length divides by two; the last pair
            // then holds the final digit and that space.
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }

        /// <summary>
        /// Walks directoryPath depth-first. For each file whose name contains ".py" anywhere, it
        /// appends a PyFileInfo to the caller's list, then recurses into every subdirectory with
        /// that same list. The list returned is that same instance.
        /// </summary>
        public static List<PyFileInfo> GetAllSubFiles(string directoryPath, List<PyFileInfo> files)
        {
            DirectoryInfo drchildinfo = new DirectoryInfo(directoryPath);

            // A fresh instance is made after each add, so list entries never share one object.
            PyFileInfo fileItem = new PyFileInfo();

            foreach (FileInfo fsubj in drchildinfo.GetFiles())
            {
                if(fsubj.Name.Contains(".py"))
                {
                    fileItem.FileFullName = fsubj.FullName;
                    fileItem.FileName = fsubj.Name;

                    files.Add(fileItem);
                    fileItem = new PyFileInfo();
                }
                
            }
            // Subdirectories are visited after the current folder's files, so a parent's entries
            // come before its children's.
            foreach (DirectoryInfo drsubj in drchildinfo.GetDirectories())
            {
                GetAllSubFiles(drsubj.FullName, files);
            }

            return files;
        }

        //获取本机所有IP地址
        public static List<string> GetAllIP()
        {
            // Resolves the machine's own host name and keeps every address except IPv6 link-local
            // ones as text, so both IPv4 and other IPv6 addresses appear.
            List<string> ips = new List<string>();
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                if (!ip.IsIPv6LinkLocal)
                    ips.Add(ip.ToString());

            return ips;
        }

        /// <summary>
        /// Parses data as hex through strToToHexByte and runs the reflected CRC-16 used by Modbus.
        /// It starts from 0xFFFF and XORs each byte into the low end. Eight shift steps then
        /// follow, each XORing in 0xA001 when the bit shifted out was 1. The result is two
        /// upper-case hex bytes, low byte first, separated by a space.
        /// </summary>
        public static string CRCCalc(string data)
        {
            byte[] bytes = strToToHexByte(data);

            int crc = 65535;
            for (int i = 0; i < bytes.Length; i++)
            {

                crc ^= bytes[i];
                // Trace: crc 0xFFFF XOR byte 0x01 gives 0xFFFE. Step one shifts out 0, giving
                // 0x7FFF. Step two shifts out 1, giving 0x3FFF, which XOR 0xA001 turns into
                // 0x9FFE.
                for (byte b = 0; b < 8; b++)
                {
                    int lowBit = crc & 1;
                    crc >>= 1;
                    // Keeps bit 15 clear after the shift, so only 15 bits remain before the
                    // optional XOR.
                    crc &= 0x7FFF;
                    if (lowBit == 1)
                    {
                        crc ^= 0xA001;
                    }
                    crc &= 0xFFFF;
                }
            }
            string[] array = new string[2];
            // Convert.ToString with base 16 drops leading zeros and writes lower case, hence the
            // padding below and the ToUpper at the end: 0x0A becomes "a", then "0a", then "0A".
            array[1] = Convert.ToString((byte)((crc >> 8) & 0xFF), 16);
            array[0] = Convert.ToString((byte)(crc & 0xFF), 16);
            if (array[1].Length == 1)
            {
                array[1] = "0" + array[1];
            }
            if (array[0].Length == 1)
            {
                array[0] = "0" + array[0];
            }
            return array[0].ToUpper() + " " + array[1].ToUpper();
        }

        /// <summary>  
        /// 16进制转ASCII码  
        /// </summary>  
        /// <param name="HexValue"></param>  
        /// <param name="separator"></param>  
        /// <returns></returns>  
        public static string ConvertHexToString(string HexValue, string separator = null)
        {
            // Removes the separator when one is given, then turns each two-digit pair into the
            // char with that code, so "4142" gives "AB". The digit count left must be even, since
            // each step takes exactly two characters.
            HexValue = string.IsNullOrEmpty(separator) ? HexValue : HexValue.Replace(separator, string.Empty);
            StringBuilder strbuilder = new StringBuilder();
            while (HexValue.Length > 0)
            {
                strbuilder.Append(Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString());
                HexValue = HexValue.Substring(2);
            }
            return strbuilder.ToString();
        }

        /// <summary>
        /// Pads a lone final digit with a leading zero: "ABC" gives a 2-byte buffer {0xAB, 0x0C}.
        /// The loop skips the lone C, and the block below fills the last slot.
        /// </summary>
        public static byte[] HexStringToByteArray(string s)
        {
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2 + s.Length % 2];
            for (int i = 0; i < s.Length; i += 2)
                if (i + 2 <= s.Length)
                {
                    buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);

                }
            if (s.Length % 2 == 1)//单数补0
            {
                buffer[buffer.Length - 1] = Convert.ToByte("0" + s.Substring(s.Length - 1, 1), 16);
            }
            return buffer;
        }

        /// <summary>  
        /// ASCII转16进制字符串  
        /// </summary>  
        /// <param name="strASCII"></param>  
        /// <param name="separator"></param>  
        /// <returns></returns>  
        public static string ConvertStringToHex(string strASCII, string separator = null)
        {
            // Writes each char's UTF-16 code as at least two upper-case hex digits followed by the
            // separator, so "AB" with " " gives "41 42 " with a trailing separator. Chars above
            // 0xFF take more digits. Any exception, a null input included, yields an empty string.
            StringBuilder strbuilder = new StringBuilder();
            try
            {
                foreach (var item in strASCII)
                {
                    strbuilder.Append(string.Format("{0:X2}", Convert.ToInt32(item)));
                    strbuilder.Append(separator ?? string.Empty);
                }
            }
            catch
            {
                return "";
            }
            return strbuilder.ToString();
        }

        /// <summary>
        /// Reverses StringToHexString. It splits on '%', dropping empty pieces such as the one
        /// before a leading %, then parses each piece as a hex byte and decodes the bytes with the
        /// given encoding. For example, "%41%a" with UTF-8 gives "A" followed by a newline.
        /// </summary>
        public static string HexStringToString(string hs, Encoding encode)
        {

            //以%分割字符串，并去掉空字符
            string[] chars = hs.Split(new char[] { '%' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[chars.Length];
            for (int i = 0; i < chars.Length; i++)
            {
                bytes[i] = Convert.ToByte(chars[i], 16);
            }
            return encode.GetString(bytes);
        }

        /// <summary>
        /// Encodes as UTF-8 and emits each byte as % plus lower-case hex without zero padding, so
        /// "A" becomes "%41" and a newline becomes "%a".
        /// </summary>
        public static string StringToHexString(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);//按照指定编码将string编程字节数组
            string result = string.Empty;
            for (int i = 0; i < b.Length; i++)//逐字节变为16进制字符，以%隔开
            {
                result += "%" + Convert.ToString(b[i], 16);
            }
            return result;
        }

        /// <summary>
        /// byte[]数组转16进制字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string byteToHexStr(byte[] bytes)
        {
            // Joins upper-case two-digit hex with no separators, so {0x0A, 0xFF} gives "0AFF";
            // null gives an empty string.
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;
        }

        /// <summary>
        /// 字符串转16进制byte数组
        /// </summary>
        /// <param name="shex"></param>
        /// <returns></returns>
        public static byte[] GetByteArray(string shex)
        {
            // Expects tokens separated by single spaces, each parsed as one hex byte: "0A FF"
            // gives {0x0A, 0xFF}.
            string[] stmp = shex.Split(' ');//通过空格分隔，得到数组
            var list = new List<byte>();
            foreach (string str in stmp)
            {
                list.Add(Convert.ToByte(str, 16));
            }
            return list.ToArray();
        }

        /// <summary>
        /// 截取byte数组不改变原数组
        /// </summary>
        /// <param name="src"></param>
        /// <param name="begin"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static byte[] subBytes(byte[] src, int begin, int count)
        {
            // Copies through LINQ, so a begin or count past the end gives a shorter or empty array
            // instead of throwing.
            return src.Skip(begin).Take(count).ToArray();
        }

        /// <summary>
        /// Returns the shortest text between the first startstr and the next endstr, excluding
        /// both, or an empty string when nothing matches: "&lt;b&gt;hi&lt;/b&gt;" with "&lt;b&gt;"
        /// and "&lt;/b&gt;" gives "hi". Both markers go into the pattern unescaped, so any regex
        /// metacharacters in them act as regex syntax.
        /// </summary>
        public static string MidStrEx_New(string sourse, string startstr, string endstr)
        {
            // [.\s\S] matches any character, line breaks included, and the lazy *? stops at the
            // nearest endstr.
            System.Text.RegularExpressions.Regex myReg = new System.Text.RegularExpressions.Regex("(?<=(" + startstr + "))[.\\s\\S]*?(?=(" + endstr + "))", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Singleline);
            return myReg.Match(sourse).Value;
        }

        /// <summary>
        /// Grouping by value keeps each distinct string once, in order of first occurrence:
        /// {"a","b","a"} gives {"a","b"}.
        /// </summary>
        public static string[] DelRepeatData(string[] array)
        {
            var groups = (from p in array
                      group p by p).ToArray();
            return (from p in groups
                    select p.Key).ToArray<string>();
        }

        /// <summary>
        /// 时间戳转换为时间
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public static DateTime StampToDateTime(string timeStamp)
        {
            // Treats timeStamp as whole seconds since the Unix epoch, whose start is first
            // converted through the current time zone.
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1)); //当地时区
            // Appending seven zeros multiplies by 10^7, turning seconds into 100-ns ticks: "60"
            // becomes 600000000 ticks, one minute.
            long lTime = long.Parse(timeStamp + "0000000"); //秒补齐到Ticks
            TimeSpan toNow = new TimeSpan(lTime); //时间间隔
            return dateTimeStart.Add(toNow);
        }

        /// <summary>
        /// 去掉/r/n
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string DelRN(string str)
        {
            // Removes every CR and LF wherever it occurs, not only at the end.
            return str.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// 返回子字符串在总字符串第一次出现的位置
        /// </summary>
        /// <param name="Allstr">总字符串</param>
        /// <param name="str">子字符串</param>
        /// <returns></returns>
        public static int strPos(string Allstr, string str)
        {
            // Returns -1 when str is absent; string.IndexOf(string) compares using the current
            // culture.
            return Allstr.IndexOf(str);
        }

        /// <summary>
        /// Splits on the whole substring and keeps empty entries, so "a,,b" split on "," gives
        /// three parts.
        /// </summary>
        public static string[] splitStr(string AllStr, string subStr)
        {
            return AllStr.Split(new string[] { subStr }, StringSplitOptions.None);
        }

        /// <summary>
        /// Builds one column per public property of T, named and typed after it, and one row per
        /// item, with values in the same property order so they line up with the columns.
        /// LoadDataRow with true accepts each row, leaving it Unchanged. Count() and ElementAt
        /// enumerate the collection again on each use, so a lazily produced sequence is evaluated
        /// repeatedly.
        /// </summary>
        public static DataTable ToDataTable<T>(IEnumerable<T> collection)
        {
            var props = typeof(T).GetProperties();
            var dt = new DataTable();
            dt.Columns.AddRange(props.Select(p => new DataColumn(p.Name, p.PropertyType)).ToArray());
            if (collection.Count() > 0)
            {
                for (int i = 0; i < collection.Count(); i++)
                {
                    ArrayList tempList = new ArrayList();
                    foreach (PropertyInfo pi in props)
                    {
                        object obj = pi.GetValue(collection.ElementAt(i), null);
                        tempList.Add(obj);
                    }
                    object[] array = tempList.ToArray();
                    dt.LoadDataRow(array, true);
                }
            }
            return dt;
        }
    }
}
