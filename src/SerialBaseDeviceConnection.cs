/*
 * Sends commands to the fiscal printer over a serial port with CTS hardware handshaking. Each
 * command is wrapped in a frame: STX, a two-digit frame number, "E", the command, a two-digit
 * checksum and ETX. The class then waits for ACK, NAK or an immediate STX, reads the reply frame,
 * checks its checksum and acknowledges it. The frame number in frameNum is shared state: the frame
 * readers overwrite it from each reply and the sender then advances it. Open must be called before
 * any send; SendBuffer bypasses framing and pushes raw bytes.
 */
using System;
using System.IO;
using System.Text;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.IO.PortsRT;
using System.Threading;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public class SerialBaseDeviceConnection : BaseDeviceConnection
    {
        /// <summary>
        /// Set only by the four-argument SendFrameNoCheck and never cleared, so a direct call to
        /// the three-argument overload is judged by the description of the last commented call.
        /// </summary>
        internal string commandDescription;

        /// <summary>
        /// Two-digit sequence number, 0 to 99, written into each outgoing frame; the value 0 is
        /// treated as "unknown" and triggers the synchronising sends at the start of
        /// SendFrameNoCheck.
        /// </summary>
        private int frameNum;
        private readonly SerialPort port;

        /// <summary>
        /// Framing bytes: STX and ETX delimit a frame, ACK and NAK are the device's single-byte
        /// verdicts on a frame it received.
        /// </summary>
        private const char STX = (char)0x02;
        private const char ETX = (char)0x03;
        private const char ACK = (char)0x06;
        private const char NAK = (char)0x15;

        /// <summary>
        /// Owner and Name are assigned again after the base constructor; the port is only created
        /// here and stays closed until Open. ASCII encoding keeps one byte per character, which the
        /// checksum, a sum of character codes, relies on.
        /// </summary>
        public SerialBaseDeviceConnection(DevManager owner, string name, string strPort)
            : base(owner, name)
        {
            this.Owner = owner;
            this.Name = name;
            this.port = new SerialPort(strPort, "Stampante " + this.Name, SerialPort.Handshaking.HardwareCTSOnly);
            this.port.TextEncoder = Encoding.ASCII;
        }

        /// <summary>
        /// Opens only when not already open, so repeated calls have no further effect.
        /// </summary>
        public override void Open()
        {
            if (this.port != null && !this.port.Opened)
            {
                this.port.Open();
            }
        }

        public override void Close()
        {
            if (this.port != null && this.port.Opened)
            {
                this.port.Close();
            }
        }

        public override bool IsOpen
        {
            get { return (this.port != null && this.port.Opened); }
        }

        /// <summary>
        /// Traces the command and stores its description in commandDescription before delegating,
        /// so the no-answer branch can recognise the three commands that are allowed to go
        /// unanswered.
        /// </summary>
        public override void SendFrameNoCheck(string command, out string answ, int timeout, string comment)
        {
            FiscalDevice.MyInstance.Utils.Trc("SendFrameNoCheck {2}:'{0}' [{1}]", command, comment, this.Name);
            this.commandDescription = comment; // LET'S SAVE THE COMMAND DESCRIPTION
            this.SendFrameNoCheck(command, out answ, timeout);
        }

        /// <summary>
        /// Retries share one counter across every failure kind. With retryNum 5 the test retry++
        /// &gt;= 5 first succeeds on the sixth failure, so there are at most six attempts, 400 ms
        /// apart. On giving up the owner shows an error and answ becomes null; on success answ
        /// holds the reply payload.
        /// </summary>
        public void SendFrameNoCheck(string command, out string answ, int timeout)
        {
            int retryNum = 5;
            int retryTime = 400;
            int retry = 0;
            string m;
            int chs;
            bool done = false;
            answ = "";

            // With frameNum at 0 the device's current number is unknown, so "2052" is sent through
            // SendFrame up to three times before the real command. The checks use the reply text
            // and whether frameNum has moved off 1.
            if (this.frameNum == 0)
            {   // il registratore viene resettato. E' necessario fare operazioni "a vuoto" per capire a che numero è
                this.frameNum = 1;
                this.SendFrame("2052", out answ, timeout, "FAKE");
                if (answ == null || answ.Substring(0, 4) != "2052")
                    this.SendFrame("2052", out answ, timeout, "FAKE1");
                else
                    if (this.frameNum == 1) // il registratore non ruotava i numeri ( a vuoto) e quindi è alla frame 2
                        this.SendFrame("2052", out answ, timeout, "FAKE2");
            }
            // fatto ciò si può procedere:
            do
            {
                char response;

                m = string.Empty;
                // Frame layout example: frameNum 7 and command "ABC" give "07EABC" after STX. The
                // checksum loop starts at index 1, skipping STX: 48+55+69+65+66+67 = 370, and 370
                // % 100 = 70. The frame sent is STX "07EABC70" ETX.
                m = STX + string.Format("{0:00}", this.frameNum) + "E" + command;
                chs = 0;
                for (int i = 1; i < m.Length; i++) { chs += m[i]; }
                chs = chs % 100;
                m = m + string.Format("{0:00}", chs) + ETX;
                // Clearing the buffers first keeps bytes left from an earlier exchange from being
                // taken as this frame's ACK, NAK or reply.
                port.ClearBuffers();
                FiscalDevice.MyInstance.Utils.Trc("{0}<-'{1}'", this.Name, m);
                port.Send(m);

                // Returns which of ACK, NAK or STX arrived first within the timeout; false means
                // none of them arrived.
                if (port.WaitFor(out response, timeout, ACK, NAK, STX))
                {
                    if (response == ACK)
                    {
                        FiscalDevice.MyInstance.Utils.Trc("{0}->'{1}'", this.Name, ACK);
                        // GetFrame waits for its own STX, so this path expects an ACK followed by
                        // a separate reply frame.
                        if (GetFrame(out answ, timeout))
                        {
                            // GetFrame has just set frameNum from the reply's number, so the next
                            // frame uses reply + 1 modulo 100. A reply numbered 99 gives 0, which
                            // sends the next call through the synchronising block.
                            this.frameNum++;
                            this.frameNum = this.frameNum % 100;
                            done = true;
                        }
                        else
                        {
                            // The post-increment compares the old value, so failures at retry 0 to
                            // 4 sleep and resend, and the sixth failure stops the loop.
                            if (retry++ >= retryNum)
                            {
                                this.Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                                answ = null;
                                break;
                            }
                            else
                            {
                                FiscalDevice.MyInstance.Utils.Trc("Device did not answer: retrying in " + retryTime + " msec");
                                System.Threading.Thread.Sleep(retryTime);
                            }
                        }
                    }
                    else if (response == STX)
                    {
                        FiscalDevice.MyInstance.Utils.Trc("{0}->'{1}'", this.Name, STX);
                        if (GetFrameWithoutACK(out answ, timeout))
                        {
                            this.frameNum++;
                            this.frameNum = this.frameNum % 100;
                            done = true;
                        }
                        else
                        {
                            if (retry++ >= retryNum)
                            {
                                this.Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                                answ = null;
                                break;
                            }
                            else
                            {
                                FiscalDevice.MyInstance.Utils.Trc("Device did not answer: retrying in " + retryTime + " msec");
                                System.Threading.Thread.Sleep(retryTime);
                            }
                        }
                    }
                    else
                    {   // NAK  - unknow command
                        // A NAK resends the identical frame, with the same frame number, after the
                        // retry delay.
                        FiscalDevice.MyInstance.Utils.Trc("{0}->NAK received", this.Name);
                        if (retry++ >= retryNum)
                        {
                            this.Owner.MsgError(Trl.T("Errore nella ricezione del comando (NAK ricevuto)"));
                            answ = null;
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(retryTime);
                        }
                    }
                }
                else
                {
                    FiscalDevice.MyInstance.Utils.Trc("{0}->No answer (ACK/NAK)", this.Name);

                    // The && binds tighter than ||, so the third comparison sits outside the null
                    // check. A null or empty description equals none of the three strings, so all
                    // three behave alike. For these commands a silent device ends the loop with no
                    // error, and answ keeps its current value.
                    if (!string.IsNullOrEmpty(this.commandDescription) && 
                        (this.commandDescription == "RT FirmwareUpdate ask printer status" ||
                        this.commandDescription == "TCPOS checking lock status of shared net printer for fiscal reset") ||
                        this.commandDescription == "TCPOS unlocking of shared net printer")
                    {
                        done = true;
                        // NON DEVO GENERARE UN ERRORE SE NON C'E' COMUNICAZIONE
                    }
                    else if (retry++ >= retryNum)
                    {
                        this.Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                        answ = null;
                        break;
                    }
                    else
                    {
                        FiscalDevice.MyInstance.Utils.Trc("Device did not answer: retrying in " + retryTime + " msec");
                        System.Threading.Thread.Sleep(retryTime);
                    }
                }
            } while (!done);
        }

        /// <summary>
        /// ToArray copies the stream's contents from the start, regardless of its current position.
        /// </summary>
        public void SendBuffer(MemoryStream buffer)
        {
            SendBuffer(buffer.ToArray());
        }

        /// <summary>
        /// Raw bytes go out without framing, checksum, retry or waiting for a reply; the trace logs
        /// them as Base64.
        /// </summary>
        public void SendBuffer(byte[] buffer)
        {
            FiscalDevice.MyInstance.Utils.Trc("{0} send buffer:\n[Base64]{1}", this.Name, Convert.ToBase64String(buffer));
            port.Send(buffer);
        }

        /// <summary>
        /// The finalizer closes the port when it exists, covering objects dropped without a call to
        /// Close.
        /// </summary>
        ~SerialBaseDeviceConnection()
        {
            if (port != null)
                port.Close();
        }

        /// <summary>
        /// Reads one reply frame after an ACK: it waits for STX within the caller's timeout, then
        /// reads up to ETX with a fixed 500 ms limit. The last two characters are the checksum; the
        /// sum of the characters before them is taken modulo 100. Example: "07EOK26" sums
        /// 48+55+69+79+75 = 326, giving 26, which matches. The payload is "OK" and frameNum becomes
        /// 7.
        /// </summary>
        private bool GetFrame(out string answ, int timeout)
        {
            answ = "";

            char c;
            // Wait for the start of a frame
            if (!port.WaitFor(out c, timeout, STX))
            {
                FiscalDevice.MyInstance.Utils.Trc("{0}: No answer (STX)", this.Name);
                return false;
            }

            if (port.Read(out answ, 500, ETX))
            {
                // Calculate checksum
                string realmessage = answ;
                int currchs;
                // Five characters is the shortest valid frame: two number digits, one marker
                // character, an empty payload and two checksum digits.
                if (answ.Length < 5 || !int.TryParse(answ.Substring(answ.Length - 2, 2), out currchs))
                {
                    FiscalDevice.MyInstance.Utils.Trc("{0}->Incomplete answer '{1}{2}'", this.Name, STX, answ);
                    return false;
                }
                answ = answ.Substring(0, answ.Length - 2);
                int chs = 0;
                for (int i = 0; i < answ.Length; i++) { chs += answ[i]; }
                chs = chs % 100;

                // altrimenti l'incremento della frameNumber è sbagliato
                try
                {
                    // The frame number is taken from the reply before the checksum is compared, so
                    // even a frame that fails the checksum moves frameNum; a non-numeric prefix
                    // leaves it unchanged.
                    frameNum = int.Parse(answ.Substring(0, 2));
                }
                catch (Exception)
                { }

                // Drops the two number digits and the marker character, leaving only the payload
                // for the caller.
                answ = answ.Substring(3);
                if (currchs == chs)
                {
                    FiscalDevice.MyInstance.Utils.Trc("{0}->'{1}{2}{3}'", this.Name, STX, realmessage, ETX);
                    FiscalDevice.MyInstance.Utils.Trc("{0}<-'{1}'", this.Name, ACK);
                    // ACK goes back only on a checksum match; a mismatch returns false, and the
                    // caller resends the whole command.
                    port.Send(ACK);
                    return true;
                }
                else
                {
                    FiscalDevice.MyInstance.Utils.Trc("{0}->ChecksumError: Expected {1}, Arrived {2} '{3}{4}{5}'", this.Name, chs, currchs, STX, realmessage, ETX);
                }
            }
            else
            {
                FiscalDevice.MyInstance.Utils.Trc("{0}->Incomplete answer '{1}{2}'", this.Name, STX, answ);
            }
            return false;
        }


        /// <summary>
        /// Same parsing and checksum as GetFrame, but it expects STX to be consumed already and
        /// never sends ACK.
        /// </summary>
        private bool GetFrameWithoutACK(out string answ, int timeout)
        {
            answ = "";

            if (port.Read(out answ, 500, ETX))
            {
                // Calculate checksum
                string realmessage = answ;
                int currchs;
                if (answ.Length < 5 || !int.TryParse(answ.Substring(answ.Length - 2, 2), out currchs))
                {
                    FiscalDevice.MyInstance.Utils.Trc("{0}->Incomplete answer '{1}{2}'", this.Name, STX, answ);
                    return false;
                }
                answ = answ.Substring(0, answ.Length - 2);
                int chs = 0;
                for (int i = 0; i < answ.Length; i++) { chs += answ[i]; }
                chs = chs % 100;

                try
                {
                    frameNum = int.Parse(answ.Substring(0, 2));
                }
                catch (Exception)
                { }

                answ = answ.Substring(3);
                if (currchs == chs)
                {
                    FiscalDevice.MyInstance.Utils.Trc("{0}->'{1}{2}{3}'", this.Name, STX, realmessage, ETX);
                    return true;
                }
                else
                {
                    FiscalDevice.MyInstance.Utils.Trc("{0}->ChecksumError: Expected {1}, Arrived {2} '{3}{4}{5}'", this.Name, chs, currchs, STX, realmessage, ETX);
                }
            }
            else
            {
                FiscalDevice.MyInstance.Utils.Trc("{0}->Incomplete answer '{1}{2}'", this.Name, STX, answ);
            }
            return false;
        }
    }
}
