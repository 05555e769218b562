/*
 * Turns JSON text either into a DataTable of string columns or, through JavaScriptSerializer, into
 * a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using System.Text;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;

namespace Common.Util
{
    public class JsonHelper
    {      
        /// <summary>
        /// Expects a top-level array of objects. Column names come from the first object only. Each
        /// row is then filled by name with each value's ToString, so nested objects land as JSON
        /// text, and a key absent from an object leaves DBNull. A key missing from the first object
        /// names no column, and the DataRow indexer throws. An empty array gives a table with no
        /// columns.
        /// </summary>
        public static DataTable dtJsonSingleArr(string json)
        {
            JArray jObj = JsonConvert.DeserializeObject(json) as JArray;

            DataTable dt = new DataTable();
            if (jObj.Count > 0)
            {
                StringBuilder ColumnName = new StringBuilder();
                foreach (JToken joc in (jObj[0] as JObject).AsEnumerable<JToken>())
                {
                    string colname = (joc as JProperty).Name;

                    ColumnName.Append(colname + ",");
                    dt.Columns.Add(colname);
                }

                for (int i = 0; i < jObj.Count; i++)
                {
                    DataRow dr = dt.NewRow();
                    foreach (JToken jocitem in (jObj[i] as JObject).AsEnumerable<JToken>())
                    {
                        string colname = (jocitem as JProperty).Name;
                        string colval = (jocitem as JProperty).Value.ToString();

                        dr[colname] = colval;
                    }
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }

        /// <summary>
        /// Deserializes a JSON object into a string-keyed dictionary; any parse error is passed on
        /// to the caller.
        /// </summary>
        public static Dictionary<string, object> dtJsonSingleobj(string json)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();

                return (js.Deserialize<Dictionary<string, object>>(json));

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }

}
