namespace UPyTool.Orders
{
    /// <summary>
    /// One queued serial order: the frame to send, how many resends it allows, its state and what
    /// job it belongs to.
    /// </summary>
    public class orderObject
    {
        public orderObject(byte[] sendText, int sentNum, orderStatus orderstatus, orderType orderType)
        {
            SendText = sendText;
            SentNum = sentNum;
            this.orderstatus = orderstatus;
            this.orderType = orderType;
        }

        public byte[] SendText { get; }
        public int SentNum { get; }
        public orderStatus orderstatus { get; set; }
        public orderType orderType { get; }
    }
}
