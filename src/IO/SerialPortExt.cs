/*
 * Adapts the serial port class to IPort. The open state comes from the base Opened flag, and sends
 * forward to the base Send. The Read, WaitFor and ClearBuffers members are inherited from the base
 * class. ReadAll is not available, so SupportReadAllMethod returns false for callers to check
 * first.
 */
using System;
using TCPOS.FrontEnd.IO;
using TCPOS.FrontEnd.IO.PortsRT;

namespace FiscalPrinterEpsonFP90III.IO
{
    public class SerialPortExt : SerialPort, IPort
    {
        public SerialPortExt(string parameters, string deviceName, Handshaking handshaking)
            : base(parameters, deviceName, handshaking)
        {
            // Closing right after the base constructor means a new instance starts closed, and
            // OpenPort must be called before any I/O.
            this.Close();
        }


        #region IPort Members

        public void ClosePort()
        {
            this.Close();
        }

        public bool OpenPort()
        {
            this.Open();
            return this.Opened;
        }

        public bool IsOpen()
        {
            return this.Opened;
        }

        public bool ReadAll(out byte[] byteRead, int msTimeout)
        {
            throw new Exception("method not supported on serial communication");
        }

        public bool ReadEx(out string stringRead, int timeout, params char[] terminators)
        {
            stringRead = "";
            Char charRead;
            // Each character waits up to the full timeout. The terminator is not appended, and on
            // timeout the text read so far stays in stringRead while false is returned.
            while (this.Read(out charRead, timeout))
            {
                for (int i = 0; i < terminators.Length; i++)
                {
                    if (charRead == terminators[i])
                    {
                        return true;
                    }
                }
                stringRead += charRead.ToString();
            }
            return false;
        }

        public bool SendData(string data)
        {
            return this.Send(data);
        }

        public bool SendData(char data)
        {
            return this.Send(data);
        }

        public bool SendData(byte[] data)
        {
            return this.Send(data);
        }
        public bool SupportReadAllMethod()
        {
            return false;
        }
        #endregion
    }

}
