/*
 * Turns JSON into TreeView nodes and maps a selected node back to its place in the JSON, either to
 * change a value or to show that parameter's metadata. It also opens and closes the port of the
 * CommandSender singleton. A node path comes from highParentNode with the selected node first and
 * the root last, so modifyJsonValue and showParamsInfo read it from the end and remove entries as
 * they go, which shortens the caller's list. Array elements are reached through the index text
 * that addJArrayToTree puts on their nodes. Received port text is logged and handed to
 * PerformParseOrder, and status labels are set through OnStatus.
 */
using Common.Util;
using CustomControl.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using UPyTool.Models;

namespace UPyTool
{
    public partial class frmMain : UIForm
    {
        /// <summary>
        /// Gives one node per element, labelled with its zero-based position; e.g. [ {..}, [..], 5
        /// ] gives nodes "0", "1" and "2". Objects and scalars get their children from
        /// addJobjectToTree, and nested arrays recurse here. The checks compare exact runtime
        /// types, so any token that is neither JObject nor JArray takes the scalar path as item as
        /// JValue.
        /// </summary>
        public TreeNode[] addJArrayToTree(JArray jarr)
        {
            List<TreeNode> nodes = new List<TreeNode>();
            int jarrIndex = 0;
            //循环判断jarr的子元素类型
            foreach (var item in jarr)
            {
                if (item.GetType() == typeof(JObject))
                {
                    nodes.Add(new TreeNode(jarrIndex.ToString(), addJobjectToTree(item as JObject, null)));
                }
                else if (item.GetType() == typeof(JArray))
                {
                    nodes.Add(new TreeNode(jarrIndex.ToString(), addJArrayToTree(item as JArray)));

                }
                else
                {
                    nodes.Add(new TreeNode(jarrIndex.ToString(), addJobjectToTree(null, item as JValue)));
                }
                jarrIndex++;
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// Follows level from its last entry (the root) toward its first, descending through
        /// objects and arrays in jObject, then writes jsonValue as a string token. If the path ends
        /// on an object, the property named jsonName inside it is set; if it ends on a scalar
        /// property or array element, that slot is set instead. Entries are removed from level as
        /// they are consumed, so the caller's list is changed.
        /// </summary>
        public void modifyJsonValue(List<string> level, string jsonValue, string jsonName, JObject jObject)
        {
            int index = level.Count;
            List<JProperty> currentJProperty = jObject.Properties().ToList();
            JProperty jProperty;
            // On each pass the last remaining entry of level names a property of the current
            // object.
            while (index > 0)
            {
                jProperty = currentJProperty.Find(delegate (JProperty tx)
                {
                    return tx.Name == level[index - 1];
                });

                if (jProperty.Value.GetType() == typeof(JObject))
                {
                    //继续查找下层
                    jObject = jProperty.Value as JObject;
                    currentJProperty = jObject.Properties().ToList();
                    level.RemoveAt(index - 1);
                    index--;
                    continue;
                }
                else if (jProperty.Value.GetType() == typeof(JArray))
                {
                    //继续查找下层
                    JArray jArray = jProperty.Value as JArray;
                    // An array is entered by dropping its property name, and the entry that is now
                    // last is an element index; e.g. level ["x","2","arr"] reaches arr[2]. A
                    // nested array repeats this with the next index, an object element is entered
                    // with its index dropped, and a scalar element is overwritten at once.
                    while (true)
                    {
                        level.RemoveAt(index - 1);
                        index--;
                        var num = int.Parse(level[index - 1]);
                        if (jArray[num].GetType() == typeof(JObject))
                        {
                            jObject = jArray[num] as JObject;
                            currentJProperty = jObject.Properties().ToList();
                            level.RemoveAt(index - 1);
                            index--;
                            break;
                        }
                        else if (jArray[num].GetType() == typeof(JArray))
                        {
                            jArray = jArray[num] as JArray;
                            continue;
                        }
                        else
                        {
                            jArray[num] = jsonValue;
                            return;
                        }
                    }

                    continue;
                }
                else
                {
                    // When the path ends on a scalar, the property it matched is set.
                    jProperty.Value = jsonValue;
                    break;
                }
            }
            // Reached when every path entry was consumed and the walk ended inside an object; a
            // scalar property match stops the loop earlier with index still above zero.
            if (index == 0)
            {
                foreach (JProperty item in currentJProperty)
                {
                    if (item.Name == jsonName)
                    {
                        item.Value = jsonValue;
                    }
                }
            }
        }

        /// <summary>
        /// Collects the Text of the node and of each ancestor, node first and root last; e.g. leaf
        /// "speed" under "motor" under "config" gives ["speed","motor","config"].
        /// </summary>
        private List<string> highParentNode(TreeNode currentNode)
        {
            List<string> levelList = new List<string>();
            TreeNode node = currentNode;
            while (node != null)
            {
                levelList.Add(node.Text);
                node = node.Parent;
            }
            return levelList;
        }

        /// <summary>
        /// Maps the parameter type code to its label: 1 integer, 2 floating point, 3 string; any
        /// other code gives an empty string.
        /// </summary>
        private string typeInfo(int type)
        {
            string typeStr = "";
            switch (type)
            {
                case 1:
                    typeStr = "整数";
                    break;
                case 2:
                    typeStr = "浮点数";
                    break;
                case 3:
                    typeStr = "字符串";
                    break;
                default:
                    break;
            }
            return typeStr;
        }

        private string valueRange(int enumtype, object[] range)
        {
            string rangeStr = "";
            if (enumtype == 0)
            {
                // Enum 0 means a bounded range, so range needs at least two items; e.g. {0,100}
                // gives "[0,100]:" with a trailing colon.
                rangeStr = string.Format("[{0},{1}]:", range[0], range[1]);
            }
            else
            {
                // Other enum values list every allowed value, e.g. {1,2,4} gives "[1,2,4]" and {1}
                // gives "[1]"; with none, an empty string.
                for (int i = 0; i < range.Length; i++)
                {
                    if (i == range.Length - 1)
                    {
                        rangeStr += (i == 0 ? "[" : "") + range[i].ToString() + "]";
                    }
                    else if (i == 0)
                    {
                        // At i == 0 rangeStr is still empty, so this only opens the bracket before
                        // the first value.
                        rangeStr = "[" + rangeStr + range[i].ToString() + ",";
                    }
                    else
                    {
                        rangeStr += range[i].ToString() + ",";
                    }
                }
            }
            return rangeStr;
        }

        /// <summary>
        /// Walks level from the root as modifyJsonValue does and turns the metadata at the end of
        /// the path into display lines, enabling or disabling txt_ParamsData and btn_ModifyParams
        /// to match. Parsed metadata is also stored in the paramsInfo field, and level is consumed.
        /// Any exception is logged and the lines gathered so far are returned.
        /// </summary>
        public List<string> showParamsInfo(List<string> level, JObject jObject, bool isLeaf = false)
        {
            int index;
            List<string> infoList = new List<string>();
            try
            {
                #region 显示信息
                index = level.Count;
                List<JProperty> currentJProperty = jObject.Properties().ToList();
                JProperty jProperty = currentJProperty.Find(delegate (JProperty tx)
                {
                    return tx.Name == level[index - 1];
                });
                while (index > 0)
                {
                    jProperty = currentJProperty.Find(delegate (JProperty tx)
                    {
                        return tx.Name == level[index - 1];
                    });
                    if (jProperty == null)
                    {
                        // Only a missing name in the last position is handled: the object being
                        // searched is itself read as that parameter's metadata. A missing name
                        // higher up the path gives an empty list and leaves the controls as they
                        // were.
                        if (index == 1)
                        {
                            //属性名找不到
                            index--;
                            JObject jObjectNew = new JObject();
                            foreach (JProperty item in currentJProperty)
                            {
                                jObjectNew.Add(item);
                            }
                            paramsInfo = JsonConvert.DeserializeObject<ParamsInfo>(jObjectNew.ToString());
                            // Noset == 1 marks a parameter that cannot be set, so the message says
                            // so and editing is turned off.
                            if (paramsInfo.Noset == 1)
                            {
                                infoList.Add("此参数不可配置！");
                                txt_ParamsData.Enabled = btn_ModifyParams.Enabled = false;
                            }
                            else
                            {
                                // Without a description nothing is shown and the enabled state of
                                // the controls is left unchanged.
                                if (string.IsNullOrEmpty(paramsInfo.Disc))
                                {
                                    return new List<string>();
                                }
                                infoList.Add(string.Format("参数描述:{0}", paramsInfo.Disc));
                                infoList.Add(string.Format("参数类型:{0}", typeInfo(paramsInfo.Type)));
                                infoList.Add(string.Format("参数范围:{0}", valueRange(paramsInfo.Enum, paramsInfo.Range)));
                                // A step of 0 or 1 is not listed; any other step adds a line.
                                if (paramsInfo.Step != 0 && paramsInfo.Step != 1)
                                {
                                    infoList.Add(string.Format("递增步长:{0}", paramsInfo.Step));
                                }
                                txt_ParamsData.Enabled = btn_ModifyParams.Enabled = true;
                            }
                            return infoList;
                        }
                        return new List<string>();
                    }
                    else
                    {
                        if (jProperty.Value.GetType() == typeof(JObject))
                        {
                            jObject = jProperty.Value as JObject;
                            currentJProperty = jObject.Properties().ToList();
                            level.RemoveAt(index - 1);
                            index--;
                            continue;
                        }
                        else if (jProperty.Value.GetType() == typeof(JArray))
                        {
                            JArray jArray = jProperty.Value as JArray;
                            while (true)
                            {
                                level.RemoveAt(index - 1);
                                index--;
                                var num = int.Parse(level[index - 1]);
                                if (jArray[num].GetType() == typeof(JObject))
                                {
                                    jObject = jArray[num] as JObject;
                                    currentJProperty = jObject.Properties().ToList();
                                    level.RemoveAt(index - 1);
                                    index--;
                                    break;
                                }
                                else if (jArray[num].GetType() == typeof(JArray))
                                {
                                    jArray = jArray[num] as JArray;
                                    continue;
                                }
                                else
                                {
                                    // A scalar array element carries no metadata, so nothing is
                                    // shown.
                                    return new List<string>();
                                }
                            }
                        }
                        else
                        {
                            // A scalar property stops the walk with index above zero, so the index
                            // == 0 block is skipped and an empty list is returned.
                            break;
                        }
                    }
                }
                //当查询到剩余层次为0时
                if (index == 0)
                {
                    //如果是叶子节点则展示描述信息
                    if (isLeaf)
                    {
                        // The leaf's own text is shown and editing is always turned off for leaf
                        // nodes. jObject is where the walk ended, which is also an object element
                        // of an array.
                        LeafInfo leafInfo = JsonConvert.DeserializeObject<LeafInfo>(jObject.ToString());
                        if (!string.IsNullOrEmpty(leafInfo.Myself))
                        {
                            infoList.Add(leafInfo.Myself);
                        }
                        txt_ParamsData.Enabled = btn_ModifyParams.Enabled = false;
                    }
                    else
                    {
                        // A non-leaf path ends on the object that describes the parameter, which
                        // is read as ParamsInfo and shown by the same rules as the not-found case
                        // above.
                        paramsInfo = JsonConvert.DeserializeObject<ParamsInfo>(jObject.ToString());
                        if (paramsInfo.Noset == 1)
                        {
                            infoList.Add("此参数不可配置！");
                            txt_ParamsData.Enabled = btn_ModifyParams.Enabled = false;
                        }
                        else
                        {
                            if (paramsInfo.Disc == null)
                            {
                                return new List<string>();
                            }
                            infoList.Add(string.Format("参数描述:{0}", paramsInfo.Disc));
                            infoList.Add(string.Format("参数类型:{0}", typeInfo(paramsInfo.Type)));
                            infoList.Add(string.Format("参数范围:{0}", valueRange(paramsInfo.Enum, paramsInfo.Range)));
                            if (paramsInfo.Step != 0 && paramsInfo.Step != 1)
                            {
                                infoList.Add(string.Format("递增步长:{0}", paramsInfo.Step));
                            }
                            txt_ParamsData.Enabled = btn_ModifyParams.Enabled = true;
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Errors such as an unparsable array index end here; the controls keep whatever
                // state was set before the failure.
                logger.Error("showParamsInfo:", ex);
            }
            return infoList;
        }

        private void OnStatus(string connectStatus, string operationStatus)
        {
            this.InvokeSafety(() =>
            {
                // An empty string leaves that label unchanged, so a caller can update just one of
                // the two labels.
                if (connectStatus != "")
                {
                    lbl_StatusConnet.Text = connectStatus;
                }
                if (operationStatus != "")
                {
                    lbl_statusOperation.Text = operationStatus;
                }
            });
        }

        /// <summary>
        /// Sets the status like the two-argument overload and puts the caret of txt_ParamsData at
        /// caretIndex.
        /// </summary>
        private void OnStatus(string connectStatus, string operationStatus, int caretIndex)
        {
            OnStatus(connectStatus, operationStatus);
            this.InvokeSafety(() => txt_ParamsData.Select(caretIndex, 0));
        }

        public void OpenPort()
        {
            try
            {
                // With no CommandSender instance there is nothing to open, and the method returns
                // without any message or status.
                if (null == Common.Communication.SP.CommandSender.Instance)
                {
                    return;
                }
                Common.Communication.SP.CommandSender.Instance.Open();
                // The receive handler is attached and the button colour changed only when Open
                // left the port open.
                if (Common.Communication.SP.CommandSender.Instance.IsOpen)
                {
                    Common.Communication.SP.CommandSender.Instance.ReceiveHandel += Instance_ReceiveHandel;
                    spbtn_color(true);
                }
            }
            catch (Exception ex)
            {
                // The failure is shown in a message box and in the operation status, then rethrown
                // to the caller.
                MessageBox.Show("串口打开失败！");
                OnStatus("", "串口打开失败！");
                throw ex;
            }
        }
        public void ClosePort()
        {
            try
            {
                if (null == Common.Communication.SP.CommandSender.Instance)
                {
                    return;
                }
                Common.Communication.SP.CommandSender.Instance.Close();
                // Detaching here pairs with the attach in OpenPort, so received text no longer
                // reaches PerformParseOrder after a close.
                Common.Communication.SP.CommandSender.Instance.ReceiveHandel -= Instance_ReceiveHandel;
                spbtn_color(false);
            }
            catch (Exception ex)
            {
                // As in OpenPort, the failure is shown in a message box and in the status label,
                // then rethrown.
                MessageBox.Show("串口关闭失败！");
                OnStatus("", "串口关闭失败！");
                throw ex;
            }
        }

        private void Instance_ReceiveHandel(string obj)
        {
            // Null or empty input is dropped before it is logged or parsed.
            if (string.IsNullOrEmpty(obj))
            {
                return;
            }
            // Each received text is logged with an RCV: prefix before it is handed on for parsing.
            logger.Information("RCV:"+obj);
            PerformParseOrder(obj);
        }
    }
}
