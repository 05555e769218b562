using System.IO.Ports;

namespace Common.Communication.SP
{
    /// <summary>
    /// SerialPort subclass that also disposes its own components container when that container
    /// exists.
    /// </summary>
    public class SerialPortAP:SerialPort
    {

        private System.ComponentModel.IContainer components;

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
