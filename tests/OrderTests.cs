/*
 * Checks the frames built by BuildOrders as OrderResult.parseOrderResult reads them back. Each
 * request decodes to its command code, and the returnOrders it carries decodes as the matching
 * acknowledgement, whose code has 0x80 added (31 gives B1, 36 gives B6). Error builders decode to
 * codes in the F range, text payloads are padded to a given size but not cut, and frames that are
 * damaged or not recognised decode as errors. Resign recomputes the CRC after a byte is edited, so
 * the check under test is the only one that fails.
 */
using HslCommunication.Serial;
using System.Linq;
using System.Text;
using UPyTool.Models.InlayerProtocol;
using UPyTool.Orders;
using Xunit;

namespace Tests
{
    public class OrderTests
    {
        [Fact]
        public void RequestsDecodeAndTheirAcknowledgementsDecodeBack()
        {
            // ToBuildConnect(256) decodes as command 31 of type returnor with DataLength 256, and
            // its acknowledgement B1 repeats the same length.
            var connect = OrderResult.parseOrderResult(BuildOrders.ToBuildConnect(256));
            Assert.Equal(("31", OrderResultType.returnor, (ushort)256), (connect.Cmd, connect.Type, connect.DataLength));
            var connectAck = OrderResult.parseOrderResult(connect.returnOrders);
            Assert.Equal(("B1", OrderResultType.OK, (ushort)256), (connectAck.Cmd, connectAck.Type, connectAck.DataLength));

            // The JSON header ends in a NUL byte, and JsonData keeps that NUL.
            var single = OrderResult.parseOrderResult(BuildOrders.ToBuildSingleData(Encoding.UTF8.GetBytes("{\"fun\":\"rpd\",\"len\":0}\0")));
            Assert.Equal(("36", OrderResultType.Data, "{\"fun\":\"rpd\",\"len\":0}\0"), (single.Cmd, single.Type, single.JsonData));
            Assert.Equal("B6", OrderResult.parseOrderResult(single.returnOrders).Cmd);

            // ToBuildDatasStart(3) and ToBuildDatas(2, ...) carry their number in fm_Sum, and the
            // B8 acknowledgement repeats it.
            var start = OrderResult.parseOrderResult(BuildOrders.ToBuildDatasStart(3));
            Assert.Equal(("37", OrderResultType.returnor, (ushort)3), (start.Cmd, start.Type, start.fm_Sum));
            Assert.Equal("B7", OrderResult.parseOrderResult(start.returnOrders).Cmd);

            var frame = OrderResult.parseOrderResult(BuildOrders.ToBuildDatas(2, Encoding.UTF8.GetBytes("part")));
            Assert.Equal(("38", OrderResultType.Data, (ushort)2, "part"), (frame.Cmd, frame.Type, frame.fm_Sum, frame.JsonData));
            var frameAck = OrderResult.parseOrderResult(frame.returnOrders);
            Assert.Equal(("B8", OrderResultType.OK, (ushort)2), (frameAck.Cmd, frameAck.Type, frameAck.fm_Sum));

            var stop = OrderResult.parseOrderResult(BuildOrders.ToBuildDatasStop());
            Assert.Equal(("33", OrderResultType.returnor), (stop.Cmd, stop.Type));
            Assert.Equal("B3", OrderResult.parseOrderResult(stop.returnOrders).Cmd);
        }

        [Fact]
        public void ErrorRepliesCarryTheirCode()
        {
            // Only the connect error is checked for its code, 5; the other error builders are
            // checked for command and type alone.
            var connectError = OrderResult.parseOrderResult(BuildOrders.ToBuildConnectError(5));
            Assert.Equal(("F1", OrderResultType.ERR, (ushort)5), (connectError.Cmd, connectError.Type, connectError.errorCode));
            Assert.Equal(("F6", OrderResultType.ERR), Decode(BuildOrders.ToBuildSingleError(2)));
            Assert.Equal(("F7", OrderResultType.ERR), Decode(BuildOrders.ToBuildDatasStartError(2)));
            Assert.Equal(("F8", OrderResultType.ERR), Decode(BuildOrders.ToBuildDatasError(2, 3)));
        }

        [Fact]
        public void TextPayloadIsPaddedToTheGivenSizeButNeverCut()
        {
            // The payload is padded so that DataLength is 64 although the text is shorter; the
            // inner parser still returns "reboot" as data, which matches the len of 6 in the
            // header.
            var padded = OrderResult.parseOrderResult(BuildOrders.ToBuildSingleData(64, "{\"fun\":\"cmd\",\"len\":6}\0reboot"));
            Assert.Equal(64, padded.DataLength);
            var inner = InnerProtolResult<CmdProtol>.ParseInnerData(padded.JsonData);
            Assert.Equal(("cmd", "reboot"), (inner.GetT.Fun, inner.data));

            // The header is 21 characters, plus the NUL and four Chinese characters, 26 in all; in
            // UTF-8 those four characters take 12 bytes, so the text is 34 bytes. Passing 26 as
            // the size leaves too little room, and JsonData must still hold the whole text.
            var text = "{\"fun\":\"cmd\",\"len\":6}\0重启设备";
            var longer = OrderResult.parseOrderResult(BuildOrders.ToBuildSingleData((ushort)text.Length, text));
            Assert.Equal(text, longer.JsonData);
        }

        [Fact]
        public void BadFramesAreAnsweredWithErrors()
        {
            var connect = BuildOrders.ToBuildConnect(256);
            // Flipping one byte without recomputing the CRC must give an F1 reply and errorCode 2.
            connect[2] ^= 0xFF;
            var badCrc = OrderResult.parseOrderResult(connect);
            Assert.Equal(("F1", (ushort)2), (Decode(badCrc.returnOrders).Item1, badCrc.errorCode));

            var single = BuildOrders.ToBuildSingleData(Encoding.UTF8.GetBytes("abc"));
            // Here the CRC is recomputed after the edit, so the frame passes the CRC check; it
            // still decodes as 36 and is answered with F6.
            single[2] = 4;
            var badSingle = OrderResult.parseOrderResult(Resign(single));
            Assert.Equal(("36", "F6"), (badSingle.Cmd, Decode(badSingle.returnOrders).Item1));

            var frame = BuildOrders.ToBuildDatas(1, Encoding.UTF8.GetBytes("abc"));
            // In the same way, an edited ToBuildDatas frame keeps command 38 and is answered with
            // F8.
            frame[4] = 9;
            var badFrame = OrderResult.parseOrderResult(Resign(frame));
            Assert.Equal(("38", "F8"), (badFrame.Cmd, Decode(badFrame.returnOrders).Item1));

            // A four-byte frame that matches no command decodes as ERR with errorCode 1, no
            // JsonData and no reply frame.
            var unknown = OrderResult.parseOrderResult(new byte[] { 0x55, 0xAA, 0, 0 });
            Assert.Equal((OrderResultType.ERR, (ushort)1, (string)null, (byte[])null), (unknown.Type, unknown.errorCode, unknown.JsonData, unknown.returnOrders));
        }

        /// <summary>The frame with a fresh CRC over its changed bytes.</summary>
        private static byte[] Resign(byte[] frame) => SoftCRC16.CRC16(frame.Take(frame.Length - 2).ToArray());

        /// <summary>
        /// Reduces a frame to its command code and type, for checks that ignore the other fields.
        /// </summary>
        private static (string, OrderResultType) Decode(byte[] frame)
        {
            var result = OrderResult.parseOrderResult(frame);
            return (result.Cmd, result.Type);
        }
    }
}
