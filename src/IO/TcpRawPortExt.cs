/*
 * Adapts the raw TCP port to IPort, keeping the value Open returned in _opened until ClosePort
 * clears it. Bytes from the base reads are widened to chars, and string sends are ASCII-encoded.
 * ReadAll, ClearBuffers and the byte reads are inherited from the base class, which is why
 * SupportReadAllMethod can return true.
 */
using System;
using System.Linq;
using System.Text;
using TCPOS.FrontEnd.IO.PortsRT;

namespace FiscalPrinterEpsonFP90III.IO
{
    public class TcpRawPortExt : TcpRawPort, IPort
    {

        private bool _opened = false;
        public TcpRawPortExt(string portName, int jobTimeout, string deviceName)
            : base(portName, jobTimeout, deviceName)
        {

        }
        #region IPort Members

        public void ClosePort()
        {
            this.Close();        
            _opened = false;
        }

        public bool OpenPort()
        {
            _opened = this.Open();
            return _opened;
        }

        public bool IsOpen()
        {
            return _opened;
        }

        public bool Read(out Char charRead)
        {
            byte charReadb = 0;
            bool returnValue = base.Read(out charReadb);
            // Each byte maps to the char with the same code (0 to 255), so no text decoding
            // happens here.
            charRead = (Char)charReadb;
            return returnValue;
        }
        public bool Read(out char charRead, int msTimeout)
        {
            byte charReadb = 0;
            bool returnValue = base.Read(out charReadb,msTimeout);
            charRead = (Char)charReadb;
            return returnValue;
        }
        public bool Read(out string stringRead, int timeout, params char[] terminators)
        {
            stringRead = "";
            Char charRead;
            while (this.Read(out charRead, timeout))
            {
                for (int i = 0; i < terminators.Length; i++)
                {
                    if (charRead == terminators[i])
                    {
                        return true;
                    }
                }
                stringRead += Convert.ToString(charRead);
                // After the first character only 99 is waited per further character, so a stalled
                // reply ends quickly instead of waiting the caller's full timeout each time.
                timeout = 99; // Avoid wait timeout
            }
            // On timeout the partial text is discarded, so callers see either a full reply without
            // its terminator or an empty string.
            stringRead = "";
            return false;
        }
        public bool WaitFor(out byte byteRead, int timeout, params byte[] bytes)
        {

            // Bytes matching none of the expected values are consumed and lost; e.g. waiting for 6
            // on input 65, 6 drops 65 and returns true with 6.
            while (base.Read(out byteRead, timeout))
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (byteRead == bytes[i])
                    {
                        return true;
                    }
                }
            }
            byteRead = 0;
            return false;
        }

        public bool WaitFor(out char charRead, int timeout, params char[] chars)
        {
            while (this.Read(out charRead, timeout))
            {
                for (int i = 0; i < chars.Length; i++)
                {
                    if (charRead == chars[i])
                    {
                        return true;
                    }
                }
            }
            charRead = '\0';
            return false;
        }
        public bool SendData(string data)
        {
            // Encoding.ASCII turns any non-ASCII character into '?'.
            return this.Send(Encoding.ASCII.GetBytes(data));
        }

        public bool SendData(char data)
        {
            // Convert.ToByte throws OverflowException for a char above 255.
            return this.Send(new byte[] { Convert.ToByte(data) });
        }

        public bool SendData(byte[] data)
        {
            return this.Send(data);
        }

        public bool SupportReadAllMethod()
        {
            return true;
        }
        public bool ReadEx(out string stringRead, int timeout, params char[] terminators)
        {
            Char charRead;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            while (this.Read(out charRead, timeout))
            {
                // Unlike Read, the terminator is appended, and on timeout the partial text is
                // returned along with false.
                sb.Append(charRead);
                for (int i = 0; i < terminators.Length; i++)
                {
                    if (charRead == terminators[i])
                    {
                        stringRead = sb.ToString();
                        return true;
                    }
                }
            }
            stringRead = sb.ToString();
            return false;
        }
        #endregion
    }

}
