/*
 * Splits a NUL-separated text message into a JSON header deserialized to T and an optional
 * trailing data string.
 */
using Newtonsoft.Json;
using System.Linq;

namespace UPyTool.Orders
{
    public class InnerProtolResult<T> where T:class
    {
        public T GetT { get; }
        public string data { get; }
        public InnerProtolResult(T t,string data)
        {
            GetT = t;
            this.data = data;
        }
        /// <summary>
        /// Wraps ParseInnerData and turns any exception, such as malformed JSON or a null input,
        /// into false with a null result.
        /// </summary>
        public static bool TryParseInnerData(string datas ,out InnerProtolResult<T> innerProtolResult)
        {
            try
            {
                innerProtolResult = ParseInnerData(datas);
                return true;
            }
            catch
            {
                innerProtolResult = null;
                return false;
            }
        }
        public static InnerProtolResult<T> ParseInnerData(string datas)
        {
            string[] innerdatas = datas.Split('\0');
            // Empty pieces are dropped, so "{..}\0abc\0" yields two parts, the header and "abc";
            // three or more parts give a null T and empty data.
            innerdatas = innerdatas.Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (innerdatas.Length==2)
            {
                return new InnerProtolResult<T>(JsonConvert.DeserializeObject<T>(innerdatas[0]), innerdatas[1]);
            }
            else if(innerdatas.Length==1)
            {
                return new InnerProtolResult<T>(JsonConvert.DeserializeObject<T>(innerdatas[0]), "");
            }
            else 
            {
                return new InnerProtolResult<T>(null, "");
            }
        }
    }
}
