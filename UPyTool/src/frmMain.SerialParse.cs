/*
 * Parses each frame received over the serial link and moves the command queue lisSendOrder
 * forward. The received hex text is turned into bytes and an OrderResult, and any frame whose JSON
 * mentions "log" is first recorded and may end the debug state. The order at the head of
 * lisSendOrder then picks a branch by its orderType. Inside that branch, the result Type (OK, ERR,
 * Data, returnor) and the command code set the order's status, show status text, change flags or
 * send an acknowledgement. On a "B1" connection reply, the upload branches store the frame size in
 * talkLength and queue start, data and stop orders, splitting payloads that do not fit one frame.
 * The shared fields FmSum, sbDevParamsPaJson and paramsName carry multi-frame state from one call
 * to the next, so each call builds on the frames received before it.
 */
using Common.Communication.SP;
using Common.Models;
using Common.Util;

using CustomControl.Controls;

using UPyTool.Models.InlayerProtocol;
using UPyTool.Orders;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UPyTool
{
    /// <summary>
    /// 主窗体类
    /// </summary>
    public partial class frmMain : UIForm
    {

        #region ParseOrder Serial
        /// <summary>
        /// Takes one received frame as hex text; spaces are removed before conversion, so "AA 01"
        /// and "AA01" parse alike. Nothing here removes the head order: the method only changes its
        /// status and appends new orders behind it. Timer changes are posted with BeginInvoke so
        /// that they run on the form's thread.
        /// </summary>
        public void PerformParseOrder(string sRcv)
        {
            // The parsed result supplies everything used below: Type, Cmd, fm_Sum, DataLength,
            // JsonData, and returnOrders, the reply bytes written back to the device as an
            // acknowledgement.
            OrderResult orderResult = OrderResult.parseOrderResult(publicFun.HexStringToByteArray(sRcv.Replace(" ", "")));
            // Log frames are handled here, before any queued order is looked at, so device logs
            // are recorded even when lisSendOrder is empty.
            if (orderResult.JsonData != null)
            {
                if (orderResult.JsonData.Contains("log"))
                {
                    // The log text goes to RecordLog together with its length and to the logger.
                    InnerProtolResult<LogProto> logProtolRst = InnerProtolResult<LogProto>.ParseInnerData(orderResult.JsonData);
                    RecordLog(logProtolRst.data, logProtolRst.data.Length);
                    logger.Information(logProtolRst.data);
                    // If the first reply byte is 0xb6, the debug session stays open unless the log
                    // text contains "debug stop". Any other first byte clears debugFlag and
                    // NetCommFlag at once.
                    if (orderResult.returnOrders[0] == 0xb6)
                    {
                        if (logProtolRst.data.Contains("debug stop"))
                        {
                            debugFlag = false;
                            this.NetCommFlag = false;
                        }
                    }
                    else
                    {
                        debugFlag = false;
                        this.NetCommFlag = false;
                    }
                }

            }
            // Every reply is matched to the order at the head of the queue. With an empty queue,
            // only the log handling above takes effect.
            if (lisSendOrder.Count != 0)
            {
                orderObject order = lisSendOrder[0];
                // A reply type that an order type does not list falls out of the inner switch with
                // no effect; for example, a Data reply while a SetDevParams order is at the head
                // does nothing here.
                switch (order.orderType)
                {
                    case orderType.GetDevParams:
                        // Type gives the reply class and Cmd the device code. Here, B6 moves the
                        // order to osWaitData and B1 answers the connection request.
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                if (orderResult.Cmd == "B6")
                                {
                                    getDeviceParamsFlag = true;
                                    order.orderstatus = orderStatus.osWaitData;
                                    // The timer is switched on through the form's thread. Each
                                    // Data frame later stops it and starts it again after its
                                    // acknowledgement.
                                    BeginInvoke(new Action(() =>
                                    {
                                        timer_Timeout.Enabled = true;
                                        logger.Information("串口通讯等待参数返回开启timer");

                                    }));
                                    OnStatus("", "等待下位机返回设备参数");
                                }
                                else if (orderResult.Cmd == "B1")
                                {
                                    // The reply's DataLength is kept as talkLength. Every upload
                                    // branch compares header plus body against this value when
                                    // deciding whether to split.
                                    talkLength = orderResult.DataLength;
                                    OnStatus("", "上下位机连接成功！");
                                    order.orderstatus = orderStatus.osSuccess;
                                }
                                else
                                {
                                    // Any other OK code simply completes the order.
                                    order.orderstatus = orderStatus.osSuccess;
                                }
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败！");
                                }
                                else if (orderResult.Cmd == "F6")
                                {
                                    OnStatus("", "：获取设备数据失败！");
                                }
                                else
                                {
                                    OnStatus("", "获取设备数据失败！");
                                }
                                // A failure discards any half-built multi-frame parameter and all
                                // parameter text gathered so far, so a later request starts with
                                // FmSum 0 and an empty diDevParamsJson. keyValuePairsNodeinfo is
                                // left unchanged.
                                sbDevParamsPaJson = new StringBuilder();
                                FmSum = 0;
                                paramsName = "";
                                diDevParamsJson.Clear();
                                order.orderstatus = orderStatus.osFailure;
                                break;
                            case OrderResultType.Data:
                                // FmSum 0 means no multi-frame announcement is pending, so this
                                // frame holds a whole file. FmSum is set by a returnor result and
                                // reset after the last part below.
                                if (FmSum == 0)
                                {
                                    var rpda = InnerProtolResult<RpdaProto>.ParseInnerData(orderResult.JsonData);
                                    paramsName = rpda.GetT.File;
                                    // A file name of "done" ends the transfer: the order becomes
                                    // osDataComplate and nothing is stored. The acknowledgement
                                    // and timer restart after this if/else still run for this
                                    // frame.
                                    if (paramsName == "done")
                                    {
                                        order.orderstatus = orderStatus.osDataComplate;
                                        OnStatus("", "获取设备参数完成");
                                        getDeviceParamsFlag = false;
                                    }
                                    else
                                    {
                                        // The timer is stopped here and started again after the
                                        // acknowledgement, in two posts to the form's thread that
                                        // run in call order. Disabling first means the timeout
                                        // period begins again from the acknowledgement.
                                        BeginInvoke(new Action(() =>
                                        {
                                            timer_Timeout.Enabled = false;
                                            logger.Information("串口收到单帧数据关闭timer");

                                        }));
                                        // Names containing "_format" are parsed as JSON objects
                                        // into keyValuePairsNodeinfo; all other files keep their
                                        // raw text in diDevParamsJson. The update delegate returns
                                        // the value it is given, so under the usual AddOrUpdate
                                        // contract a name that is already present keeps its
                                        // earlier entry.
                                        if (rpda.GetT.File.Contains("_format"))
                                        {
                                            JObject data = (JObject)JsonConvert.DeserializeObject(rpda.data);
                                            this.keyValuePairsNodeinfo.AddOrUpdate(rpda.GetT.File == null ? "" : rpda.GetT.File, data,
                                            (k, v) => v);
                                        }
                                        else
                                        {
                                            // Non-format files are stored as a StringBuilder
                                            // holding this one frame's text, the same kind of
                                            // value the multi-frame path stores.
                                            diDevParamsJson.AddOrUpdate(rpda.GetT.File == null ? "" : rpda.GetT.File, new StringBuilder(rpda.data),
                                            (k, v) => v);
                                        }
                                    }
                                }
                                else
                                {
                                    // Multi-frame path: each frame carries the file name and one
                                    // slice of its text. fm_Sum is read as this frame's number and
                                    // compared with the announced count held in FmSum.
                                    var rpda = InnerProtolResult<RpdaProto>.ParseInnerData(orderResult.JsonData);


                                    BeginInvoke(new Action(() =>
                                    {
                                        timer_Timeout.Enabled = false;
                                        logger.Information("串口收到多帧数据关闭timer");

                                    }));
                                    // Example: with FmSum 3, frames 1 and 2 are only appended.
                                    // Frame 3 appends the last slice, stores the whole text under
                                    // its file name and resets the state. A frame number above
                                    // FmSum matches neither case, so its data is dropped, though
                                    // it is still acknowledged below.
                                    if (orderResult.fm_Sum < FmSum)
                                    {
                                        paramsName = rpda.GetT.File;
                                        sbDevParamsPaJson.Append(rpda.data);
                                    }
                                    else if (orderResult.fm_Sum == FmSum)
                                    {
                                        sbDevParamsPaJson.Append(rpda.data);
                                        paramsName = rpda.GetT.File;
                                        if (rpda.GetT.File.Contains("_format"))
                                        {
                                            // The parts are joined first and parsed once, because
                                            // a slice of a JSON object is not valid JSON on its
                                            // own.
                                            JObject data = (JObject)JsonConvert.DeserializeObject(sbDevParamsPaJson.ToString());
                                            this.keyValuePairsNodeinfo.AddOrUpdate(paramsName, data, (k, v) => v);

                                        }
                                        else
                                        {
                                            // The builder object itself is stored, which is why a
                                            // fresh StringBuilder replaces it next instead of the
                                            // stored one being cleared.
                                            diDevParamsJson.AddOrUpdate(paramsName, sbDevParamsPaJson, (k, v) => v);
                                        }
                                        sbDevParamsPaJson = new StringBuilder();
                                        FmSum = 0;
                                        paramsName = "";

                                    }
                                }

                                // Every Data frame, whether single or multi-part, is answered with
                                // the reply bytes that OrderResult prepared. The timer is then
                                // started again to wait for the next frame.
                                CommandSender.Instance.WriteBytes(orderResult.returnOrders);

                                BeginInvoke(new Action(() =>
                                {
                                    timer_Timeout.Enabled = true;
                                    logger.Information("串口多帧发送确认帧开启timer");

                                }));
                                break;
                            case OrderResultType.returnor:
                                // A returnor result announces a multi-frame file. Its fm_Sum is
                                // kept as the total part count that the Data branch counts up to,
                                // and the announcement is acknowledged the same way as data.
                                FmSum = orderResult.fm_Sum;
                                CommandSender.Instance.WriteBytes(orderResult.returnOrders);

                                BeginInvoke(new Action(() =>
                                {
                                    timer_Timeout.Enabled = true;
                                    logger.Information("串口单帧发送确认帧开启timer");

                                }));
                                break;
                            default:
                                break;
                        }
                        break;
                    case orderType.SetDevParams:
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                // On connection, every entry in lisTreeView is queued as an "spd"
                                // upload behind the current order, followed by one stop order for
                                // the whole set.
                                if (orderResult.Cmd == "B1")
                                {

                                    OnStatus("", "上下位机连接成功！");
                                    talkLength = orderResult.DataLength;

                                    foreach (var item in lisTreeView)
                                    {
                                        // Len counts the UTF-8 bytes of the value's text, not its
                                        // characters, and gives the full size even when the body
                                        // is split.
                                        var buf = Encoding.UTF8.GetBytes(item.Value.ToString());
                                        var sendSpd = new SpdProto()
                                        {
                                            Fun = "spd",
                                            Len = buf.Length,
                                            File = item.Key
                                        };
                                        var spdStr = JsonConvert.SerializeObject(sendSpd);
                                        var spdnewLineStr = spdStr + "\0";//spd json写入文件之前需要加上一个newline '\0'
                                        var spdbuf = Encoding.UTF8.GetBytes(spdnewLineStr);
                                        // Splitting happens only when header and body together
                                        // exceed talkLength; if they exactly equal it, they still
                                        // go in one frame. Every part repeats the full header, so
                                        // the room left for data in each part is talkLength minus
                                        // the header length.
                                        if (talkLength < spdbuf.Length + buf.Length)
                                        {
                                            // Example: with talkLength 256, a 56-byte header and a
                                            // 450-byte body, fmLength is 200. That gives 3 frames
                                            // of 200, 200 and 50 bytes, and a 400-byte body 2.
                                            ushort fmLength = (ushort)(talkLength - spdbuf.Length);
                                            // Adding fmLength - 1 before dividing rounds up in
                                            // integer arithmetic: 401 bytes in 200-byte parts give
                                            // (401 + 199) / 200 = 3.
                                            ushort fmsum = (ushort)((buf.Length + fmLength - 1) / fmLength);
                                            // FmSum is overwritten for each entry that is split,
                                            // so after the loop it holds the part count of the
                                            // last split entry. B8 replies are compared with that
                                            // value.
                                            FmSum = fmsum;
                                            // The start order carries the part count and is queued
                                            // before the parts, which are numbered from 1.
                                            lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStart(fmsum), 3, orderStatus.osUnExcuted, orderType.SetDevParams));
                                            for (int i = 0; i < fmsum; i++)
                                            {
                                                byte[] byteData;
                                                // The last part takes whatever bytes remain, which
                                                // may be fewer than fmLength; every other part takes
                                                // exactly fmLength bytes.
                                                if (i == fmsum - 1)
                                                {
                                                    byteData = buf.AsSpan().Slice(i * fmLength).ToArray();
                                                }
                                                else
                                                {
                                                    byteData = buf.AsSpan().Slice(i * fmLength, fmLength).ToArray();
                                                }
                                                var buffNew = new byte[spdbuf.Length + byteData.Length];
                                                Array.Copy(spdbuf, 0, buffNew, 0, spdbuf.Length);
                                                Array.Copy(byteData, 0, buffNew, spdbuf.Length, byteData.Length);
                                                // Each part is the header bytes followed by its
                                                // slice, so no part is longer than talkLength.
                                                lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatas((ushort)(i + 1), buffNew), 3, orderStatus.osUnExcuted, orderType.SetDevParams));
                                            }
                                        }
                                        else
                                        {
                                            var buffNew = new byte[spdbuf.Length + buf.Length];
                                            Array.Copy(spdbuf, 0, buffNew, 0, spdbuf.Length);
                                            Array.Copy(buf, 0, buffNew, spdbuf.Length, buf.Length);
                                            // A body that fits travels in one frame, with no start
                                            // order and no part number.
                                            lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData(buffNew), 3, orderStatus.osUnExcuted, orderType.SetDevParams));
                                        }

                                    }
                                    // A single stop order closes the whole set, queued after the
                                    // frames of the last entry.
                                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.SetDevParams));

                                }
                                else if (orderResult.Cmd == "B6")
                                {
                                    OnStatus("", "同步设备参数成功！");
                                }
                                else if (orderResult.Cmd == "B8")
                                {
                                    // B8 acknowledges a numbered part. Success text is shown only
                                    // when that number equals FmSum, which is the last part of the
                                    // most recently split entry.
                                    if (orderResult.fm_Sum == FmSum)
                                    {
                                        OnStatus("", "同步设备参数成功！");
                                    }
                                }

                                // Every OK reply marks the head order successful whatever its
                                // code, including B8 replies for parts before the last.
                                order.orderstatus = orderStatus.osSuccess;
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败！");
                                }
                                else
                                {
                                    OnStatus("", "同步设备参数失败！");
                                }
                                // Any ERR reply fails the order; F1 only changes which text is
                                // shown.
                                order.orderstatus = orderStatus.osFailure;
                                break;
                        }
                        break;
                    case orderType.DowmPyToDev:
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                if (orderResult.Cmd == "B1")
                                {
                                    logger.Information("上下位机连接成功！");
                                    OnStatus("", "上下位机连接成功！");
                                    talkLength = orderResult.DataLength;

                                    // If the folder is missing, the method returns without
                                    // touching the order's status.
                                    if (!Directory.Exists(pyFilePath))
                                    {
                                        return;
                                    }

                                    var lisPyFile = new List<PyFileInfo>();
                                    // lisStrCheckedPyName is recreated empty and then passed the
                                    // tree's nodes through checkedTvPyFileName. Only names present
                                    // in that list after the call select files below.
                                    lisPyFile = publicFun.GetAllSubFiles(pyFilePath, lisPyFile);
                                    this.lisStrCheckedPyName = new List<string>();
                                    checkedTvPyFileName(this.treeView_PyFlie.Nodes);
                                    foreach (var file in lisPyFile)
                                    {
                                        // Exists serves as a loop here. The predicate queues the
                                        // file's upload when a name matches and returns true,
                                        // which stops the scan, so a file is queued once even if
                                        // its name appears twice. Files with the same name in
                                        // different subfolders each match and are each queued.
                                        lisStrCheckedPyName.Exists(tx =>
                                        {
                                            if (tx == file.FileName)
                                            {
                                                // The text read from the file is encoded to UTF-8
                                                // again, and Len below is the byte count of that
                                                // re-encoded text.
                                                using (var fileData = File.OpenText(file.FileFullName))
                                                {
                                                    string pyFileConent = fileData.ReadToEnd();
                                                    var buf = Encoding.UTF8.GetBytes(pyFileConent);
                                                    // The device path is tstb_BoardPath.Text followed
                                                    // directly by the file name; no separator is added
                                                    // here.
                                                    var sendPyd = new PydProto()
                                                    {
                                                        Fun = "pyd",
                                                        Len = buf.Length,
                                                        File = tstb_BoardPath.Text + file.FileName
                                                    };
                                                    var pydStr = JsonConvert.SerializeObject(sendPyd);
                                                    var pydnewLineStr = pydStr + "\0";//pyd json写入文件之前需要加上一个newline '\0'
                                                    var pydbuf = Encoding.UTF8.GetBytes(pydnewLineStr);
                                                    // This uses the same splitting rule as the parameter
                                                    // upload: parts of talkLength minus the header
                                                    // length, each led by the full pyd header, after a
                                                    // start order that carries the count.
                                                    if (talkLength < pydbuf.Length + buf.Length)
                                                    {
                                                        ushort fmLength = (ushort)(talkLength - pydbuf.Length);
                                                        ushort fmsum = (ushort)((buf.Length + fmLength - 1) / fmLength);
                                                        // With several large files, FmSum ends up as the
                                                        // part count of the last file that needed splitting.
                                                        FmSum = fmsum;
                                                        lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStart(fmsum), 3, orderStatus.osUnExcuted, orderType.DowmPyToDev));
                                                        for (int i = 0; i < fmsum; i++)
                                                        {
                                                            byte[] byteData;
                                                            if (i == fmsum - 1)
                                                            {
                                                                byteData = buf.AsSpan().Slice(i * fmLength).ToArray();

                                                            }
                                                            else
                                                            {
                                                                byteData = buf.AsSpan().Slice(i * fmLength, fmLength).ToArray();
                                                            }
                                                            var buffNew = new byte[pydbuf.Length + byteData.Length];
                                                            Array.Copy(pydbuf, 0, buffNew, 0, pydbuf.Length);
                                                            Array.Copy(byteData, 0, buffNew, pydbuf.Length, byteData.Length);
                                                            lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatas((ushort)(i + 1), buffNew), 3, orderStatus.osUnExcuted, orderType.DowmPyToDev));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        var buffNew = new byte[pydbuf.Length + buf.Length];
                                                        Array.Copy(pydbuf, 0, buffNew, 0, pydbuf.Length);
                                                        Array.Copy(buf, 0, buffNew, pydbuf.Length, buf.Length);
                                                        lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData(buffNew), 3, orderStatus.osUnExcuted, orderType.DowmPyToDev));
                                                    }
                                                }
                                                return true;
                                            }
                                            else
                                            {
                                                return false;
                                            }
                                        });
                                    }
                                    // The stop order is added once after all selected files, even
                                    // when no name matched and nothing else was queued.
                                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.DowmPyToDev));

                                }
                                else if (orderResult.Cmd == "B6")
                                {
                                    OnStatus("", "下载选中文件到设备成功");
                                }
                                else if (orderResult.Cmd == "B8")
                                {
                                    logger.Information("orderResult.fm_Sum:" + orderResult.fm_Sum);
                                    // The logged fm_Sum shows which part each B8 reply
                                    // acknowledged. Success text appears only for the part that
                                    // matches FmSum.
                                    if (orderResult.fm_Sum == FmSum)
                                    {
                                        OnStatus("", "下载选中文件到设备成功");
                                    }
                                }
                                order.orderstatus = orderStatus.osSuccess;
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败");
                                }
                                else
                                {
                                    OnStatus("", "下载选中文件到设备失败");
                                }
                                order.orderstatus = orderStatus.osFailure;
                                break;
                        }
                        break;
                    case orderType.DownFwToDev:
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                if (orderResult.Cmd == "B1")
                                {
                                    logger.Information("上下位机连接成功！正在下载固件到设备，请稍等...");
                                    OnStatus("", "上下位机连接成功！正在下载固件到设备，请稍等...");
                                    talkLength = orderResult.DataLength;
                                    // The firmware file is sent as its raw bytes, so Len is the
                                    // size of the file on disk.
                                    using (var fileData = File.OpenRead(fwPath))
                                    {
                                        // The whole firmware file is loaded into memory before any
                                        // splitting, and its size is cast to int for the read.
                                        var buf = new BinaryReader(fileData).ReadBytes((int)fileData.Length);
                                        var sendFwd = new FwdProto()
                                        {
                                            Fun = "fwd",
                                            Len = buf.Length,
                                            File = fwName
                                        };
                                        var fwdStr = JsonConvert.SerializeObject(sendFwd);
                                        var fwdnewLineStr = fwdStr + "\0";//fwd json写入文件之前需要加上一个newline '\0'
                                        var fwdbuf = Encoding.UTF8.GetBytes(fwdnewLineStr);
                                        // A firmware image too large for one frame is split like
                                        // the other uploads. The fwd header names it by fwName and
                                        // is repeated at the front of every part.
                                        if (talkLength < fwdbuf.Length + buf.Length)
                                        {
                                            ushort fmLength = (ushort)(talkLength - fwdbuf.Length);
                                            ushort fmsum = (ushort)((buf.Length + fmLength - 1) / fmLength);
                                            FmSum = fmsum;
                                            lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStart(fmsum), 3, orderStatus.osUnExcuted, orderType.DownFwToDev));
                                            for (int i = 0; i < fmsum; i++)
                                            {
                                                byte[] byteData;
                                                if (i == fmsum - 1)
                                                {
                                                    byteData = buf.AsSpan().Slice(i * fmLength).ToArray();
                                                }
                                                else
                                                {
                                                    byteData = buf.AsSpan().Slice(i * fmLength, fmLength).ToArray();
                                                }
                                                var buffNew = new byte[fwdbuf.Length + byteData.Length];
                                                Array.Copy(fwdbuf, 0, buffNew, 0, fwdbuf.Length);
                                                Array.Copy(byteData, 0, buffNew, fwdbuf.Length, byteData.Length);
                                                lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatas((ushort)(i + 1), buffNew), 3, orderStatus.osUnExcuted, orderType.DownFwToDev));
                                            }
                                        }
                                        else
                                        {
                                            var buffNew = new byte[fwdbuf.Length + buf.Length];
                                            Array.Copy(fwdbuf, 0, buffNew, 0, fwdbuf.Length);
                                            Array.Copy(buf, 0, buffNew, fwdbuf.Length, buf.Length);
                                            lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData(buffNew), 3, orderStatus.osUnExcuted, orderType.DownFwToDev));
                                        }
                                    }
                                    // The stop order follows the firmware's frames, or its single
                                    // frame when it fit.
                                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.DownFwToDev));

                                }
                                else if (orderResult.Cmd == "B6")
                                {
                                    OnStatus("", "下载固件到设备成功");
                                }
                                else if (orderResult.Cmd == "B8")
                                {

                                    // As in the other uploads, success is shown only for the B8
                                    // reply whose number equals the part count stored in FmSum.
                                    if (orderResult.fm_Sum == FmSum)
                                    {
                                        OnStatus("", "下载固件到设备成功");
                                    }
                                }
                                order.orderstatus = orderStatus.osSuccess;
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败");
                                }
                                else
                                {
                                    OnStatus("", "下载固件到设备失败");
                                }
                                // Any ERR reply fails the firmware order; the F1 code only selects
                                // the connection-failure text.
                                order.orderstatus = orderStatus.osFailure;
                                break;
                        }
                        break;
                    case orderType.DebugCheckedFile:
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                // B1 only records talkLength and completes the connection step. B6
                                // sets debugFlag and leaves the order in osWaitDebug, so that log
                                // frames arriving next are handled by the Data case.
                                if (orderResult.Cmd == "B1")
                                {

                                    talkLength = orderResult.DataLength;
                                    OnStatus("", "上下位机连接成功！");
                                    order.orderstatus = orderStatus.osSuccess;
                                }
                                else if (orderResult.Cmd == "B6")
                                {
                                    debugFlag = true;
                                    order.orderstatus = orderStatus.osWaitDebug;
                                }
                                else
                                {
                                    order.orderstatus = orderStatus.osSuccess;
                                }
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败！");
                                }
                                else
                                {
                                    OnStatus("", "调试文件失败！");
                                }
                                order.orderstatus = orderStatus.osFailure;
                                break;
                            case OrderResultType.Data:
                                // Each log frame is acknowledged, as in the DebugAllFlie and
                                // StopDebug branches.
                                if (orderResult.JsonData.Contains("log"))
                                {
                                    var log = InnerProtolResult<LogProto>.ParseInnerData(orderResult.JsonData);
                                    CommandSender.Instance.WriteByte(orderResult.returnOrders);
                                    // For this frame, the flags were already cleared by the log
                                    // block at the top of the method. This branch adds the
                                    // acknowledgement and, on "debug stop", the osDebugEnd status.
                                    // With any other first reply byte, the order's status stays as
                                    // it was.
                                    if (orderResult.returnOrders[0] == 0xb6)
                                    {
                                        if (log.data.Contains("debug stop"))
                                        {
                                            debugFlag = false;
                                            this.NetCommFlag = false;
                                            order.orderstatus = orderStatus.osDebugEnd;
                                        }
                                    }
                                    else
                                    {
                                        debugFlag = false;
                                        this.NetCommFlag = false;
                                    }

                                }
                                break;
                        }
                        break;
                    case orderType.DebugAllFlie:
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                // This is the same sequence as for DebugCheckedFile: B1 stores
                                // talkLength, and B6 starts debugging and waits in osWaitDebug.
                                if (orderResult.Cmd == "B1")
                                {
                                    talkLength = orderResult.DataLength;
                                    OnStatus("", "上下位机连接成功！");
                                    order.orderstatus = orderStatus.osSuccess;
                                }
                                else if (orderResult.Cmd == "B6")
                                {

                                    debugFlag = true;
                                    order.orderstatus = orderStatus.osWaitDebug;
                                }
                                else
                                {
                                    order.orderstatus = orderStatus.osSuccess;
                                }
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败！");
                                }
                                else
                                {
                                    OnStatus("", "调试文件失败！");
                                }
                                order.orderstatus = orderStatus.osFailure;
                                break;
                            case OrderResultType.Data:
                                // Log frames are handled as in DebugCheckedFile: each is
                                // acknowledged, and "debug stop" after a 0xb6 reply byte ends the
                                // order with osDebugEnd.
                                if (orderResult.JsonData.Contains("log"))
                                {
                                    var log = InnerProtolResult<LogProto>.ParseInnerData(orderResult.JsonData);
                                    CommandSender.Instance.WriteByte(orderResult.returnOrders);
                                    if (orderResult.returnOrders[0] == 0xb6)
                                    {
                                        if (log.data.Contains("debug stop"))
                                        {
                                            debugFlag = false;
                                            this.NetCommFlag = false;
                                            order.orderstatus = orderStatus.osDebugEnd;
                                        }
                                    }
                                    else
                                    {
                                        debugFlag = false;
                                        this.NetCommFlag = false;
                                    }
                                }
                                break;
                        }
                        break;
                    case orderType.StopDebug:
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                if (orderResult.Cmd == "B1")
                                {
                                    talkLength = orderResult.DataLength;
                                    OnStatus("", "上下位机连接成功！");
                                }
                                else if (orderResult.Cmd == "B6")
                                {
                                    // The success text and clearing debugFlag depend on the queue
                                    // holding exactly two orders, the head included. With any
                                    // other count, B6 only marks the order successful.
                                    if (lisSendOrder.Count == 2)
                                    {
                                        OnStatus("", "停止调试成功！");
                                        debugFlag = false;
                                    }
                                }
                                order.orderstatus = orderStatus.osSuccess;
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败！");
                                }
                                else
                                {
                                    OnStatus("", "停止调试失败！");
                                }
                                order.orderstatus = orderStatus.osFailure;
                                break;
                            case OrderResultType.Data:
                                // Log frames that arrive while a stop is pending are also passed
                                // to RecordLog and the logger here, then acknowledged. "debug
                                // stop" ends the order with osDebugEnd.
                                if (orderResult.JsonData.Contains("log"))
                                {
                                    var log = InnerProtolResult<LogProto>.ParseInnerData(orderResult.JsonData);
                                    RecordLog(log.data, log.data.Length);
                                    logger.Information(log.data);
                                    CommandSender.Instance.WriteByte(orderResult.returnOrders);
                                    if (orderResult.returnOrders[0] == 0xb6)
                                    {
                                        if (log.data.Contains("debug stop"))
                                        {
                                            debugFlag = false;
                                            this.NetCommFlag = false;
                                            order.orderstatus = orderStatus.osDebugEnd;
                                        }
                                    }
                                    else
                                    {
                                        debugFlag = false;
                                        this.NetCommFlag = false;
                                    }
                                }
                                break;
                        }
                        break;
                    case orderType.Cmd:
                        switch (orderResult.Type)
                        {
                            case OrderResultType.OK:
                                // The text in txtSendCmd is sent as a "cmd" payload. Unlike the
                                // file uploads, its header names no file.
                                if (orderResult.Cmd == "B1")
                                {
                                    logger.Information("上下位机连接成功！");
                                    OnStatus("", "上下位机连接成功！");
                                    talkLength = orderResult.DataLength;
                                    var script = txtSendCmd.Text;
                                    var scriptBuf = Encoding.UTF8.GetBytes(script);
                                    var scriptHead = new CmdProtol() { Fun = "cmd", Len = scriptBuf.Length };
                                    var spdStr = JsonConvert.SerializeObject(scriptHead) + "\0";//每个命令的json头要在最后面加一个'\0'
                                    // The header size is taken as the string's character count,
                                    // while the body is measured in UTF-8 bytes; the two units
                                    // agree only while the header text is ASCII.
                                    if (talkLength < spdStr.Length + scriptBuf.Length)
                                    {
                                        ushort fmLength = (ushort)(talkLength - spdStr.Length);
                                        ushort fmsum = (ushort)((scriptBuf.Length + fmLength - 1) / fmLength);
                                        FmSum = fmsum;
                                        lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStart(fmsum), 3, orderStatus.osUnExcuted, orderType.Cmd));
                                        for (int i = 0; i < fmsum; i++)
                                        {
                                            byte[] FrameDataOne;
                                            if (i == fmsum - 1)
                                            {
                                                // Each part stays bytes, so a multi-byte character
                                                // split across a part boundary reaches the device whole.
                                                FrameDataOne = scriptBuf.AsSpan().Slice(i * fmLength).ToArray();
                                            }
                                            else
                                            {
                                                FrameDataOne = scriptBuf.AsSpan().Slice(i * fmLength, fmLength).ToArray();
                                            }
                                            // For every part, the header string is encoded again
                                            // and placed in front of the slice, as in the file
                                            // uploads.
                                            var fmscriptBuf = Encoding.UTF8.GetBytes(spdStr).Concat(FrameDataOne).ToArray();//构造超过长度的拆帧发送的命令

                                            lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatas((ushort)(i + 1), fmscriptBuf), 3, orderStatus.osUnExcuted, orderType.Cmd));
                                        }
                                    }
                                    else
                                    {
                                        var scriptStr = spdStr + script;
                                        // A command that fits is passed as a string, together with
                                        // talkLength, to the string overload of ToBuildSingleData
                                        // rather than as a byte array.
                                        lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData(talkLength, scriptStr), 3, orderStatus.osUnExcuted, orderType.Cmd));

                                    }
                                    // While debugFlag is set, no stop order follows the command,
                                    // so the queue ends with the command's own frames.
                                    if (!debugFlag)
                                    {
                                        lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.Cmd));
                                    }
                                }
                                else if (orderResult.Cmd == "B6")
                                {
                                    OnStatus("", "发送指令成功");
                                }
                                else if (orderResult.Cmd == "B8")
                                {
                                    if (orderResult.fm_Sum == FmSum)
                                    {
                                        OnStatus("", "发送指令成功");
                                    }
                                }

                                // Every OK code, including a B8 for a part before the last, marks
                                // the command order successful.
                                order.orderstatus = orderStatus.osSuccess;
                                break;
                            case OrderResultType.ERR:
                                if (orderResult.Cmd == "F1")
                                {
                                    OnStatus("", "上下位机连接失败");
                                }
                                else
                                {
                                    OnStatus("", "发送指令失败");
                                }
                                // Any ERR reply fails the command order; F1 only changes the text
                                // shown.
                                order.orderstatus = orderStatus.osFailure;
                                break;
                        }
                        break;
                }

            }
        }

        #endregion
    }

}
