/*
 * Extends SerialPort so that DataReceived also fires on Mono. Subscriptions made through this
 * class are kept in a private delegate as well as on the base event, and Open starts a background
 * poll that raises that delegate while bytes are waiting.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace Common.Communication.SP
{
    public class SerialPortAP:SerialPort
    {

        private System.ComponentModel.IContainer components;

        // Mono gap: Mono never raises SerialPort.DataReceived. On Mono this port raises it itself
        // from a background check of BytesToRead while the port is open; Windows is unchanged.
        private static readonly bool isMono = Type.GetType("Mono.Runtime") != null;
        private SerialDataReceivedEventHandler dataReceived;

        /// <summary>
        /// The event is hidden, not overridden, so only code holding a SerialPortAP reference
        /// reaches these accessors.
        /// </summary>
        public new event SerialDataReceivedEventHandler DataReceived
        {
            add { base.DataReceived += value; dataReceived += value; }
            remove { base.DataReceived -= value; dataReceived -= value; }
        }

        public new void Open()
        {
            base.Open();
            if (isMono)
                new Thread(RaiseDataReceived) { IsBackground = true }.Start();
        }

        private void RaiseDataReceived()
        {
            // The event-args type has no public constructor, so one instance is made by reflection
            // and reused for every raise.
            var args = (SerialDataReceivedEventArgs)Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            try
            {
                while (IsOpen)
                {
                    // Raised every 10 ms while bytes remain unread, so a handler should read what
                    // is waiting to avoid being raised again.
                    if (BytesToRead > 0)
                        dataReceived?.Invoke(this, args);
                    Thread.Sleep(10);
                }
            }
            catch (Exception)
            {
                // The port was closed under the check.
            }
        }

         protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

         #region 组件设计器生成的代码

         private void InitializeComponent()
         {
             this.components = new System.ComponentModel.Container();
         }

         #endregion
    }
}
