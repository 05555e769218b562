/*
 * Decodes one received frame by its first byte and, for request frames, builds the reply bytes
 * through BuildOrders. Request bytes '1', '6', '7' and '8' have their last two bytes checked
 * against a CRC16 of the rest. A mismatch yields a returnor result carrying an error reply, while
 * a match yields an acknowledgement and, for '6' and '8', the UTF-8 JSON payload. Bytes 0xB1, 0xB3
 * and 0xB6 to 0xB8 map to OK, and 0xF1, 0xF6 to 0xF8 and '?' map to ERR, none of them with a
 * reply.
 */
using System;
using System.Text;

namespace UPyTool.Orders
{
    [Flags]
    public enum OrderResultType
    {
        OK=1,
        ERR=2,
        Data=4,
        /// <summary>
        /// returnor equals OK | Data (1 | 4), so a HasFlag test for OK or Data also matches it.
        /// </summary>
        returnor=5,
        Raw=8
    }
    public class OrderResult
    {

        public string JsonData { get;}
        public OrderResultType Type { get; }
        public string Cmd { get; }
        public ushort DataLength { get; }
        public ushort errorCode { get;}
        public ushort fm_Sum { get; }
        /// <summary>
        /// Reply frame built by BuildOrders for the device; null on OK, ERR and unknown results.
        /// </summary>
        public byte[] returnOrders { get; }
        public OrderResult(string JsonData, OrderResultType Type,string Cmd,
            ushort DataLength,ushort errorCode, ushort fm_Sum,byte[] returnOrders)
        {
            this.JsonData = JsonData;
            this.Type = Type;
            this.Cmd = Cmd;
            this.DataLength = DataLength;
            this.errorCode = errorCode;
            this.fm_Sum = fm_Sum;
            this.returnOrders = returnOrders;
        }
        /// <summary>
        /// Expects at least two bytes, since the CRC bytes are sliced before the command byte is
        /// examined; multi-byte fields are read with BitConverter, in host byte order.
        /// </summary>
        public static OrderResult parseOrderResult(byte[] data)
        {
            byte[] orders;
            var first = data.AsSpan();
            first = first.Slice(data.Length - 2, 2);
            var CRC16_data = first.ToArray();

            first = data.AsSpan();
            first = first.Slice(0, data.Length - 2);
            // CRC16 returns the input with its two CRC bytes appended, so slicing at data.Length -
            // 2 picks out the computed CRC for comparison with the received one.
            first = HslCommunication.Serial.SoftCRC16.CRC16(first.ToArray()).AsSpan();
            first = first.Slice(data.Length - 2, 2);
            var CRC16_Cacul = first.ToArray();

            // The byte is compared with the character '1' (0x31), which is why the Cmd string is
            // "31"; the same holds for '6', '7', '8', '3' and '?'.
            if (data[0] == '1')
            {
                if (CRC16_Cacul[0] == CRC16_data[0] && CRC16_Cacul[1] == CRC16_data[1])
                {
                    //返回ACK
                    first = data.AsSpan();
                    first = first.Slice(2, 2);
                    // Bytes 2 and 3 carry the length echoed back in the connect acknowledgement.
                    var ACK_datalength = BitConverter.ToUInt16(first.ToArray(), 0);
                    orders = BuildOrders.ToBuildConnectAck(ACK_datalength);
                    return new OrderResult("", OrderResultType.returnor, "31", ACK_datalength, 0, 0, orders);
                }
                else
                {
                    // Reply code 2 is used for every CRC or length failure in this method.
                    orders = BuildOrders.ToBuildConnectError(2);
                    return new OrderResult("", OrderResultType.returnor, "31", 0, 2, 0, orders);
                }
            }
            else if(data[0]==0xB1)
            {
                first = data.AsSpan();
                first = first.Slice(2, 2);
                var ACK_datalength = BitConverter.ToUInt16(first.ToArray(), 0);
                return new OrderResult("", OrderResultType.OK, "B1", ACK_datalength, 0, 0, null);
            }
            else if(data[0]==0xF1)
            {
                first = data.AsSpan();
                first = first.Slice(2, 2);
                // F1 frames carry their error code in bytes 2 and 3.
                var ERROR_errorCode = BitConverter.ToUInt16(first.ToArray(), 0);
                return new OrderResult("", OrderResultType.ERR, "F1", 0, ERROR_errorCode, 0, null);
            }
            else if (data[0] == '6')
            {
                if (CRC16_Cacul[0] == CRC16_data[0] && CRC16_Cacul[1] == CRC16_data[1])
                {
                    //返回ACK
                    first = data.AsSpan();
                    first = first.Slice(2, 2);
                    var ACK_datalength = BitConverter.ToUInt16(first.ToArray(), 0);
                    // Frame layout is 6 header bytes, payload, then 2 CRC bytes; e.g. a 20-byte
                    // frame must declare 12, and bytes 6 to 17 become the JSON text.
                    if (ACK_datalength != data.Length - 8)
                    {
                        orders = BuildOrders.ToBuildSingleError(2);
                        return new OrderResult("", OrderResultType.returnor, "36", 0, 0, 0, orders);
                    }
                    else
                    {
                        Encoding UTFCode = Encoding.UTF8;
                        first = data.AsSpan();
                        first = first.Slice(6, data.Length - 8);
                        string jsondata = UTFCode.GetString(first.ToArray());
                        orders = BuildOrders.ToBuildSingleAck();
                        return new OrderResult(jsondata, OrderResultType.Data, "36", ACK_datalength, 0, 0, orders);
                    }
                }
                else
                {
                    orders = BuildOrders.ToBuildSingleError(2);
                    return new OrderResult("", OrderResultType.returnor, "36", 0, 0, 0, orders);
                }
            }
            else if(data[0]==0xB6)
            {
                return new OrderResult("", OrderResultType.OK, "B6", 0, 0, 0, null);
            }
            else if (data[0] == 0xF6)
            {
                return new OrderResult("", OrderResultType.ERR, "F6", 0, 0, 0, null);
            }
            else if (data[0] == '7')
            {
                if (CRC16_Cacul[0] == CRC16_data[0] && CRC16_Cacul[1] == CRC16_data[1])
                {
                    //返回ACK
                    first = data.AsSpan();
                    first = first.Slice(2, 2);
                    // Here bytes 2 and 3 are read as fm_Sum and echoed in the start
                    // acknowledgement.
                    var ACK_fm_Sum = BitConverter.ToUInt16(first.ToArray(), 0);
                    orders = BuildOrders.ToBuildDatasStartAck(ACK_fm_Sum);
                    return new OrderResult("", OrderResultType.returnor, "37", 0, 0, ACK_fm_Sum,orders);
                }
                else
                {
                    orders = BuildOrders.ToBuildDatasStartError(2);
                    return new OrderResult("", OrderResultType.returnor, "37", 0, 2, 0, orders);
                }
            }
            else if(data[0]== 0xB7)
            {
                return new OrderResult("", OrderResultType.OK, "B7", 0, 0, 0, null);
            }
            else if (data[0] == 0xF7)
            {
                return new OrderResult("", OrderResultType.ERR, "F7", 0, 0, 0, null);
            }
            else if(data[0]=='8')
            {
                if (CRC16_Cacul[0] == CRC16_data[0] && CRC16_Cacul[1] == CRC16_data[1])
                {
                    //返回ACK
                    first = data.AsSpan();
                    // In data frames bytes 4 and 5 hold the payload length and bytes 2 and 3 hold
                    // fm_Sum, unlike '6' frames where the length sits at bytes 2 and 3.
                    first = first.Slice(4, 2);
                    var ACK_Datalength = BitConverter.ToUInt16(first.ToArray(), 0);
                    if (ACK_Datalength!= data.Length - 8)
                    {
                        orders = BuildOrders.ToBuildDatasError(2, 3);
                        return new OrderResult("", OrderResultType.returnor, "38", 0, 2, 0, orders);
                    }
                    else
                    {
                        first = data.AsSpan();
                        first = first.Slice(2, 2);
                        var FM_sum = BitConverter.ToUInt16(first.ToArray(), 0);
                        // The acknowledgement echoes fm_Sum; the length check above uses the same
                        // 6 + payload + 2 layout as '6' frames.
                        orders = BuildOrders.ToBuildDatasAck(FM_sum);
                        Encoding UTFCode = Encoding.UTF8;
                        first = data.AsSpan();
                        first = first.Slice(6, data.Length - 8);
                        string json = UTFCode.GetString(first.ToArray());
                        return new OrderResult(json, OrderResultType.Data, "38",ACK_Datalength,0, FM_sum, orders);
                    }
                }
                else
                {
                    orders = BuildOrders.ToBuildDatasError(2, 3);
                    return new OrderResult("", OrderResultType.returnor, "38", 0, 2, 0, orders);
                }
            }
            else if (data[0] == 0xB8)
            {
                first = data.AsSpan();
                first = first.Slice(2, 2);
                // OK replies to data frames report fm_Sum from bytes 2 and 3.
                var ACK_FM_sum = BitConverter.ToUInt16(first.ToArray(), 0);
                return new OrderResult("", OrderResultType.OK, "B8", 0, 0, ACK_FM_sum, null);
            }
            else if (data[0] == 0xF8)
            {
                return new OrderResult("", OrderResultType.ERR, "F8", 0, 0,0 , null);
            }
            else if (data[0] == '3')
            {
                // '3' frames get no CRC check and are always acknowledged.
                orders = BuildOrders.ToBuildDatasStopAck();
                return new OrderResult("", OrderResultType.returnor, "33", 0, 0, 0, orders);
            }
            else if (data[0] == 0xB3)
            {

                return new OrderResult("", OrderResultType.OK, "B3", 0, 0, 0, null);
            }
            else if (data[0] == '?')
            {
                return new OrderResult("", OrderResultType.ERR, "3F", 0, 0, 0, null);
            }
            else
            {
                // Unrecognized first bytes give errorCode 1 with an empty Cmd and null JsonData.
                return new OrderResult(null,OrderResultType.ERR,"",0,1,0,null);
            }
        }
    }
}
