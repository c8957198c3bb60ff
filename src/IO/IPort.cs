using System;
using System.Linq;
using TCPOS.FrontEnd.IO.PortsRT;

namespace FiscalPrinterEpsonFP90III.IO
{
    /// <summary>
    /// Transport-neutral port implemented by SerialPortExt and TcpRawPortExt. Call
    /// SupportReadAllMethod before ReadAll: the serial version returns false there and throws from
    /// ReadAll.
    /// </summary>
    public interface IPort
    {
        /// <summary>
        /// Clear the port buffers
        /// </summary>
        void ClearBuffers();

        /// <summary>
        /// Close the Port
        /// </summary>
        void ClosePort();

        /// <summary>
        /// open the port
        /// </summary>
        /// <returns>true if port has opened false otherwise</returns>
        bool OpenPort();

        /// <summary>
        /// check is the port is open
        /// </summary>
        /// <returns>true if port is open false otherwise</returns>
        bool IsOpen();

        /// <summary>
        /// read one byte from port
        /// </summary>
        /// <param name="byteRead">the byte red from port</param>
        /// <returns>false if nothing has been read</returns>
        bool Read(out byte byteRead);

        /// <summary>
        /// read one byte from port
        /// </summary>
        /// <param name="charRead">the byte red from port</param>
        /// <returns>false if nothing has been read</returns>
        bool Read(out Char charRead);


        /// <summary>
        /// read one byte from port
        /// </summary>
        /// <param name="charRead">the byte red from port</param>
        /// <param name="msTimeout">timeout</param>
        /// <returns>false if nothing has been read</returns>
        bool Read(out Char charRead, int msTimeout);

        /// <summary>
        /// read one byte from port
        /// </summary>
        /// <param name="byteRead">the byte red from port</param>
        /// <param name="msTimeout">timeout</param>
        /// <returns>false if nothing has been read</returns>
        bool Read(out byte byteRead, int msTimeout);

        /// <summary>
        /// Read from port until terminator is read
        /// </summary>
        /// <param name="stringRead">the red string</param>
        /// <param name="timeout">timeout to wait for a char to be read</param>
        /// <param name="terminators">terminatore</param>
        /// <returns>false if nothing has been read before timeout</returns>
        bool Read(out string stringRead, int timeout, params char[] terminators);

        /// <summary>
        /// Read from port until terminator is read or until first character for omite is read
        /// </summary>
        /// <param name="stringRead">the red string</param>
        /// <param name="timeout">timeout to wait for a char to be read</param>
        /// <param name="terminators">terminatore</param>
        /// <returns>false if nothing has been read before timeout</returns>
        bool ReadEx(out string stringRead, int timeout, params char[] terminators);

        /// <summary>
        /// retrun true if this port implementation support ReadAll method
        /// </summary>
        /// <returns>true/first</returns>
        bool SupportReadAllMethod();

        /// <summary>
        /// Read all bytes from port
        /// </summary>
        /// <param name="byteRead">bytes red</param>
        /// <param name="msTimeout">timeout to read</param>
        /// <returns>false if nothing has been read before timeout</returns>
        bool ReadAll(out byte[] byteRead, int msTimeout);

        /// <summary>
        /// Wait for a byte to be read
        /// </summary>
        /// <param name="byteRead">the byte red</param>
        /// <param name="timeout">timeout to wait for a byte to be read</param>
        /// <param name="bytes">bytes wait for</param>
        /// <returns>false if nothing has been read before timeout</returns>
        bool WaitFor(out byte byteRead, int timeout, params byte[] bytes);

        /// <summary>
        /// wait from allbyte in input
        /// </summary>
        /// <param name="charRead">the byte red</param>
        /// <param name="timeout">timeout to wait for a byte to be read</param>
        /// <param name="chars">all the character expected</param>
        /// <returns>false if nothing has been read before timeout</returns>
        bool WaitFor(out char charRead, int timeout, params char[] chars);

        /// <summary>
        /// send one byte
        /// </summary>
        /// <param name="data">byte to write</param>
        /// <returns>false if not sent</returns>
        bool SendData(char data);

        /// <summary>
        /// Send a string
        /// </summary>
        /// <param name="data">string to write</param>
        /// <returns>false if not sent</returns>
        bool SendData(string data);


        /// <summary>
        /// Send an array of bytes
        /// </summary>
        /// <param name="data">the bytes to write</param>
        /// <returns>false if not sent</returns>
        bool SendData(byte[] data);


    }
}
