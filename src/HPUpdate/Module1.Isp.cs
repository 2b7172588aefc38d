/*
 * Drives the serial boot-loader exchanges that flash firmware and download resource tables to
 * attached devices, plus two routines that write identification records. Each exchange writes
 * command bytes, then busy-waits on clock() while pumping Application.DoEvents until enough bytes
 * are pending or a time limit passes. UpdateLM900 calls Ispbootloaderconfirm, optionally
 * Isp1stcmd, then Isperasecmd and Ispprogcmd before its finish command, so those helpers must run
 * in that order on one port. Firmware goes out in 256-byte pages from the highest address down,
 * and each page needs a 0xAA acknowledgement within three attempts. The table downloads switch to
 * 115200 baud and restore the caller's rate when they end.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HPUpdate
{
    internal partial class Module1
    {
        /// <summary>
        /// Sends the three-byte erase command and succeeds only when one reply byte arrives within
        /// 5000 ms and equals 0xAA; a different byte or a timeout gives false. Inside the try the
        /// port is closed on every path, while the handlers only print a message.
        /// ArgumentOutOfRangeException must stay ahead of ArgumentException because it derives from
        /// it, and C# rejects a handler that an earlier one already covers. IOException and
        /// InvalidOperationException fall through to the final return of false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static internal bool IspLD960erasecmd(SerialPort port)
        {
            byte[] txbuff = new byte[3];
            bool functionReturnValue = false;

            txbuff[0] = 0x00;
            txbuff[1] = 0x55;
            txbuff[2] = 0xAA;

            try
            {
                if (port.IsOpen == false)
                {
                    port.Open();
                }
                // Leftover input is discarded so that an old byte cannot be read as the reply to
                // this command.
                ClearComPortBuff(port);
                port.Write(txbuff, 0, 3);
                if (CheckComPortBuffSize(port, 1, 5000, true) == true)
                {
                    port.Read(txbuff, 0, 1);

                    if (txbuff[0] != 0xAA)
                    {
                        port.Close();
                        Console.WriteLine("Device erase command response error.");
                        return functionReturnValue;
                    }
                }
                else
                {
                    port.Close();
                    return functionReturnValue;
                }
                port.Close();
                functionReturnValue = true;
                return functionReturnValue;
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine("Access is denied to the port.");
                return functionReturnValue;
            }
            catch (ArgumentOutOfRangeException)
            {
                Console.WriteLine("One or more of the properties for this instance are invalid.");
                return functionReturnValue;
            }
            catch (ArgumentException)
            {
                Console.WriteLine("The port name does not begin with COM.");
                return functionReturnValue;
            }
            catch (System.IO.IOException)
            {
                Console.WriteLine("The port is in an invalid state.");
            }
            catch (InvalidOperationException)
            {
                Console.WriteLine("The specified port on the current instance of the SerialPort is already open.");
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Writes the image at buff to the device in 256-byte pages, from address 65280 down to
        /// 4096, so buff must hold at least 65536 bytes (65280 + 255 is the last byte read). The
        /// loop runs (65280 - 4096) / 256 + 1 = 240 times, and progress, which starts at 1, ends at
        /// exactly 241. Bytes below 4096 are never sent. No port exceptions are caught here, so
        /// they reach the caller.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static internal unsafe bool IspLD960progcmd(SerialPort port, sbyte* buff)
        {
            bool functionReturnValue = false;
            int i = 0;
            int j = 0;
            int m = 0;
            byte[] cmd = new byte[3];
            int bytesToRead = 0;
            byte[] readArray = new byte[256];
            byte[] pageCommand = { 0x01, 0x55, 0xAA };
            byte[] response = new byte[1];
            cmd[0] = 0x00;

            if (port.IsOpen == false)
            {
                port.Open();
            }
            // Stale bytes are dropped so that the first acknowledgement read belongs to the first
            // page.
            bytesToRead = port.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                port.Read(InBuffer, 0, bytesToRead);
            }
            i = 1;
            DoProgress(1, 241);
            // Each page is framed as the fixed page command, then 0x00 and the two address bytes,
            // then the 256 data bytes; for m = 65280 the address bytes are 0xFF and 0x00.
            for (m = 65280; m > 3840; m = m - 256)
            {
                // retry counts failed attempts for this page only. A timeout or any reply other
                // than 0xAA resends the whole frame, and the third failure closes the port and
                // returns false.
                short retry = 0;
                byte highAddr = (byte)(m >> 8);
                byte lowAddr = (byte)m;
                sbyte* buffOffset = buff + m;
                while (true)
                {
                    port.Write(pageCommand, 0, 3);
                    cmd[1] = highAddr;
                    cmd[2] = lowAddr;
                    port.Write(cmd, 0, 3);
                    for (j = 0; j < 256; j++)
                    {
                        readArray[j] = (byte)buffOffset[j];
                    }
                    port.Write(readArray, 0, 256);
                    bool received = false;
                    // Each attempt waits up to 3000 ms, and DoEvents keeps the window responsive
                    // while polling.
                    var waitStart = clock();
                    while (true)
                    {
                        if (clock() - waitStart > 3000)
                        {
                            break;
                        }
                        Application.DoEvents();
                        if (port.BytesToRead >= 1)
                        {
                            received = true;
                            break;
                        }
                    }
                    if (received)
                    {
                        port.Read(response, 0, 1);
                        if (response[0] == 0xAA)
                        {
                            break;
                        }
                    }
                    retry = (short)(retry + 1);
                    if (retry == 3)
                    {
                        Console.WriteLine("Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process with check Ignore upgrade Firmware Error.");
                        port.Close();
                        functionReturnValue = false;
                        return functionReturnValue;
                    }
                }
                i = i + 1;
                DoProgress(i, 241);
            }

            port.Close();
            functionReturnValue = true;
            return functionReturnValue;
        }

        /// <summary>
        /// Reads the device's product-ID text at 9600 baud and writes four identification records
        /// when that text is not exactly "PID:0B39". A reply is taken only when at least 8 bytes
        /// arrive within 1000 ms; everything pending is then read and decoded as ASCII, so any byte
        /// beyond those eight makes the comparison fail. A timeout leaves the text empty, which
        /// also leads to the write. A missing 4-byte confirmation only prints a message, and the
        /// content of that confirmation is not checked.
        /// </summary>
        static internal void LD960WritePIDVID(SerialPort serialPort)
        {
            Sleep(1000);
            serialPort.BaudRate = 9600;
            byte[] query = new byte[3];
            byte[] response = new byte[4];
            // All four records share the same 13-byte prefix; the byte after it (0x00 to 0x03)
            // selects the record, and the bytes that follow are its payload.
            byte[] cmd1 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', 0x20, (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', 0x00, (byte)'0', (byte)'3', (byte)'F', (byte)'0' };//VID
            byte[] cmd2 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', 0x20, (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', 0x01, (byte)'0', (byte)'B', (byte)'3', (byte)'9' };//PID
            byte[] cmd3 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', 0x20, (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', 0x02, (byte)'L', (byte)'D', (byte)'9', (byte)'6', (byte)'0', 0x00 };//Pattern
            byte[] cmd4 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', 0x20, (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', 0x03, (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', 0x20, (byte)'P', (byte)'O', (byte)'S', 0x20, (byte)'L', (byte)'C', (byte)'D', 0x00 };//Interface type
            string ResponsePID;
            string PID = "PID:0B39";
            query[0] = 0x1D; query[1] = (byte)'I'; query[2] = 0x2;

            if (serialPort.IsOpen == false)
            {
                serialPort.Open();
            }

            var bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }

            serialPort.Write(query, 0, 3);
            ResponsePID = "";

            bool received = false;
            var waitStart = clock();
            while (true)
            {
                if (clock() - waitStart > 1000)
                {
                    break;
                }
                Application.DoEvents();
                // Eight bytes is the length of the expected "PID:0B39" text.
                if (serialPort.BytesToRead >= 8)
                {
                    received = true;
                    break;
                }
            }
            if (received)
            {
                var InBufferNew = new byte[serialPort.BytesToRead];
                serialPort.Read(InBufferNew, 0, InBufferNew.Length);
                ResponsePID = Encoding.ASCII.GetString(InBufferNew);
            }

            // The comparison is exact and case-sensitive. On a mismatch the four records go out
            // back to back with no reply between them, and then one 4-byte reply is awaited for up
            // to 2000 ms.
            if (ResponsePID != PID)
            {
                serialPort.Write(cmd1, 0, cmd1.Length);
                serialPort.Write(cmd2, 0, cmd2.Length);
                serialPort.Write(cmd3, 0, cmd3.Length);
                serialPort.Write(cmd4, 0, cmd4.Length);
                bool written = false;
                var recordsWaitStart = clock();
                while (true)
                {
                    if (clock() - recordsWaitStart > 2000)
                    {
                        break;
                    }
                    Application.DoEvents();
                    if (serialPort.BytesToRead >= 4)
                    {
                        written = true;
                        break;
                    }
                }
                if (written)
                {
                    serialPort.Read(response, 0, 4);
                }
                else
                {
                    Console.WriteLine("Write Product ID Error!!");
                }
            }

            // Draining before the close leaves no reply bytes behind for the next routine that
            // opens the port.
            bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }
            serialPort.Close();
            return;
        }

        /// <summary>
        /// Runs the full flash sequence at 115200 baud. When the first boot-loader probe fails, the
        /// port drops to 9600 for Isp1stcmd, waits 2000 ms, and probes again at 115200; restarted
        /// records that this path was taken. Returns true only when erase and programming succeed
        /// and the finish command gets 0xAA within 2000 ms. deviceName is passed on so that the
        /// helpers can choose the address range and the acknowledgement count.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static internal unsafe bool UpdateLM900(sbyte* firmbuff, SerialPort serialPort, string deviceName)
        {
            serialPort.BaudRate = 115200;
            bool restarted = false;
            if (Ispbootloaderconfirm(serialPort) == false)
            {
                serialPort.BaudRate = 9600;
                if (Isp1stcmd(serialPort) == false)
                {
                    Console.WriteLine("Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
                    return false;
                }
                System.Threading.Thread.Sleep(2000);
                serialPort.BaudRate = 115200;
                if (Ispbootloaderconfirm(serialPort) == false)
                {
                    return false;
                }
                restarted = true;
            }

            if (Isperasecmd(serialPort, deviceName) == false)
            {
                return false;
            }
            else
            {
                if (Ispprogcmd(serialPort, firmbuff, deviceName) == false)
                {
                    // The extra restart advice is printed only when the first Ispbootloaderconfirm
                    // call succeeded; on a retry failure Ispprogcmd has already printed its own
                    // message either way.
                    if (restarted == false)
                    {
                        Console.WriteLine("Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
                    }
                    return false;
                }
                else
                {
                    // The helpers close the port before they return, so it is reopened before the
                    // finish command is written. That command ends with the same 0x55 0xAA tail as
                    // the erase and page commands.
                    byte[] finishCommand = new byte[3];
                    byte[] response = new byte[1];
                    finishCommand[0] = 0x05;
                    finishCommand[1] = 0x55;
                    finishCommand[2] = 0xAA;

                    if (serialPort.IsOpen == false)
                    {
                        serialPort.Open();
                    }
                    serialPort.Write(finishCommand, 0, 3);
                    if (CheckComPortBuffSize(serialPort, 1, 2000, true) == true)
                    {
                        serialPort.Read(response, 0, 1);
                        return response[0] == 0xAA;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the code-page list resource: two command bytes at the port's current baud rate,
        /// then 0xAA at 115200, then two separate reply bytes, and finally 60 chunks of 256 bytes
        /// (15360 / 256 = 60). The resource must therefore hold at least 15360 bytes. Each chunk
        /// waits up to 15000 ms for one reply byte, whose value is not checked. Every exit restores
        /// the saved baud rate and closes the port, so the caller's setting survives a failure.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static internal bool Downloadcodepagelistdata(SerialPort serialPort)
        {
            byte[] txBuff = new byte[3];
            int bytesToRead = 0;
            var baudRate = serialPort.BaudRate;

            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            byte[] codepageListData = (byte[])resources.GetObject("codepagelistdata");

            txBuff[0] = 0x1C;
            txBuff[1] = 0xBC;
            txBuff[2] = 0xAA;

            if (serialPort.IsOpen == false)
            {
                serialPort.Open();
            }

            bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }

            // Each of the first two command bytes is written by its own call. The 800 ms pause
            // comes before the switch to 115200, and the final 0xAA byte is sent at the new rate.
            for (var i = 0; i < 2; i += 1)
            {
                serialPort.Write(txBuff, i, 1);
            }

            Sleep(800);
            serialPort.BaudRate = 115200;
            serialPort.Write(txBuff, 2, 1);
            var waitStart = clock();
            // Two separate bytes are awaited here, each with its own 20000 ms limit. The first
            // byte is read before the second wait, so that wait ends only when the second comes.
            // Everything received is then drained before data is sent.
            while (true)
            {
                if (clock() - waitStart > 20000)
                {
                    Console.WriteLine("Connecting Error !");
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen == true)
                    {
                        serialPort.Close();
                    }
                    return false;
                }
                Application.DoEvents();
                if (serialPort.BytesToRead >= 1)
                {
                    break;
                }
            }

            serialPort.ReadByte();
            waitStart = clock();
            while (true)
            {
                if (clock() - waitStart > 20000)
                {
                    Console.WriteLine("Connecting Error !");
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen == true)
                    {
                        serialPort.Close();
                    }
                    return false;
                }
                Application.DoEvents();
                if (serialPort.BytesToRead >= 1)
                {
                    break;
                }
            }

            // Anything beyond the two awaited bytes is discarded, and the 200 ms pause comes
            // before the first chunk.
            bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }

            Sleep(200);
            int offset = 0;
            byte[] response = new byte[1];
            while (true)
            {
                serialPort.Write(codepageListData, offset, 256);
                waitStart = clock();
                while (true)
                {
                    if (clock() - waitStart > 15000)
                    {
                        Console.WriteLine("Connecting Error !");
                        serialPort.BaudRate = baudRate;
                        if (serialPort.IsOpen == true)
                        {
                            serialPort.Close();
                        }
                        return false;
                    }
                    Application.DoEvents();
                    if (serialPort.BytesToRead >= 1)
                    {
                        break;
                    }
                }
                serialPort.Read(response, 0, 1);
                offset = offset + 256;
                // Worked: chunks start at offsets 0, 256, … 15104; after the chunk at 15104 the
                // offset becomes 15360 and the loop stops.
                if (offset >= 15360)
                {
                    break;
                }
            }
            serialPort.BaudRate = baudRate;
            if (serialPort.IsOpen == true)
            {
                serialPort.Close();
            }
            return true;
        }

        /// <summary>
        /// Downloads four table resources in a fixed order, CP-950, CP-936, CP-949 and CP-932, each
        /// selected by a third command byte from 0xF1 to 0xF4. Before it is sent, each table is
        /// patched in place at offset 48896 with the selector byte, 0x0D, the six ASCII characters
        /// of its name at 48898 to 48903, and a terminator at 48904. Each table is sent as 192
        /// chunks of 256 bytes (49152 bytes), so it must be at least that long, and the patch falls
        /// at the start of the last chunk (191 × 256 = 48896). The method returns false at the
        /// first table that fails, after the earlier tables have already been sent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static internal bool Downloadcompoundword(SerialPort serialPort)
        {
            int i;
            int k;
            byte[] txBuff = new byte[4];
            var baudRate = serialPort.BaudRate;
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            byte[] response = new byte[1];
            byte[] tableData = null;
            byte[] COMPOUND_JP = (byte[])resources.GetObject("CP-932");
            byte[] COMPOUND_GB = (byte[])resources.GetObject("CP-936");
            byte[] COMPOUND_KR = (byte[])resources.GetObject("CP-949");
            byte[] COMPOUND_TW = (byte[])resources.GetObject("CP-950");
            txBuff[0] = 0x1C;
            txBuff[1] = 0xBD;
            txBuff[2] = 0x00;
            txBuff[3] = 0xAA;

            for (k = 0; k < 4; k++)
            {
                switch (k)
                {
                    case 0:
                        {
                            txBuff[2] = 0xF1;
                            tableData = COMPOUND_TW;
                            COMPOUND_TW[48896] = 0xF1;
                            COMPOUND_TW[48897] = 0x0D;
                            string s1 = "CP-950";
                            // Worked for i = 5, the last of six characters: the character goes to
                            // 48898 + 5 = 48903, and the terminator goes to 48899 + 5 = 48904.
                            for (i = 0; i < s1.Length; i++)
                            {
                                COMPOUND_TW[i + 48898] = (byte)s1[i];
                                if (i == s1.Length - 1)
                                {
                                    COMPOUND_TW[i + 48899] = 0x0A;
                                }
                            }
                            break;
                        }

                    case 1:
                        {
                            txBuff[2] = 0xF2;
                            tableData = COMPOUND_GB;
                            COMPOUND_GB[48896] = 0xF2;
                            COMPOUND_GB[48897] = 0x0D;
                            string s2 = "CP-936";
                            for (i = 0; i < s2.Length; i++)
                            {
                                COMPOUND_GB[i + 48898] = (byte)s2[i];
                                if (i == s2.Length - 1)
                                {
                                    COMPOUND_GB[i + 48899] = 0x0A;
                                }
                            }
                            break;
                        }

                    case 2:
                        {
                            txBuff[2] = 0xF3;
                            tableData = COMPOUND_KR;
                            COMPOUND_KR[48896] = 0xF3;
                            COMPOUND_KR[48897] = 0x0D;
                            string s3 = "CP-949";
                            for (i = 0; i < s3.Length; i++)
                            {
                                COMPOUND_KR[i + 48898] = (byte)s3[i];
                                if (i == s3.Length - 1)
                                {
                                    COMPOUND_KR[i + 48899] = 0x0A;
                                }
                            }
                            break;
                        }

                    case 3:
                        {
                            txBuff[2] = 0xF4;
                            tableData = COMPOUND_JP;
                            COMPOUND_JP[48896] = 0xF4;
                            COMPOUND_JP[48897] = 0x0D;
                            string s = "CP-932";
                            for (i = 0; i < s.Length; i++)
                            {
                                COMPOUND_JP[i + 48898] = (byte)s[i];
                                if (i == s.Length - 1)
                                {
                                    // This last table ends with 0x0B, where the other three end
                                    // with 0x0A.
                                    COMPOUND_JP[i + 48899] = 0x0B;
                                }
                            }
                        }
                        break;
                }
                // The port was closed after the previous table, so it is reopened here at the
                // original baud rate, which the three command bytes need. Only the trailing 0xAA
                // is sent after the switch to 115200.
                if (serialPort.IsOpen == false)
                {
                    serialPort.Open();
                }
                ClearComPortBuff(serialPort);
                for (i = 0; i < 3; i++)
                {
                    serialPort.Write(txBuff, i, 1);
                }
                Sleep(300);

                serialPort.BaudRate = 115200;
                serialPort.Write(txBuff, 3, 1);
                bool responded = false;
                var waitStart = clock();
                while (true)
                {
                    if (clock() - waitStart > 3000)
                    {
                        break;
                    }
                    Application.DoEvents();
                    if (serialPort.BytesToRead >= 1)
                    {
                        responded = true;
                        break;
                    }
                }
                // When no byte arrives within 3000 ms, the message is printed and 0xAA is sent
                // once more with a second 3000 ms wait; only a second silence aborts.
                if (responded == false)
                {
                    Console.WriteLine("Connecting Error !");
                    serialPort.Write(txBuff, 3, 1);
                    if (!CheckComPortBuffSize(serialPort, 1, 3000, true))
                    {
                        serialPort.BaudRate = baudRate;
                        if (serialPort.IsOpen == true)
                        {
                            serialPort.Close();
                        }
                        return false;
                    }
                }
                // The first reply byte has not been read, so this check passes as soon as any byte
                // is pending. The drain below then discards everything received before the table
                // goes out.
                if (!CheckComPortBuffSize(serialPort, 1, 2000, true))
                {
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen == true)
                    {
                        serialPort.Close();
                    }
                    return false;
                }
                ClearComPortBuff(serialPort);
                // Each 256-byte chunk needs one reply byte within 2000 ms; the byte is read but
                // its value is not checked.
                for (i = 0; i < 192; i++)
                {
                    serialPort.Write(tableData, i * 256, 256);
                    if (!CheckComPortBuffSize(serialPort, 1, 2000, true))
                    {
                        serialPort.BaudRate = baudRate;
                        if (serialPort.IsOpen == true)
                        {
                            serialPort.Close();
                        }
                        return false;
                    }
                    serialPort.Read(response, 0, 1);
                }
                // Restoring the baud rate, closing the port and pausing 500 ms return the port to
                // the state that the next table's command bytes expect.
                serialPort.BaudRate = baudRate;
                if (serialPort.IsOpen == true)
                {
                    serialPort.Close();
                }
                Sleep(500);
            }
            return true;
        }

        /// <summary>
        /// Uses the same handshake as Downloadcodepagelistdata with command byte 0xCC and a 300 ms
        /// pause. Here the two reply waits allow 15000 and 30000 ms, and a timeout prints nothing.
        /// The resource is sent as 8192 chunks of 256 bytes (2097152 / 256), so it must hold at
        /// least 2097152 bytes. Every failure path restores the baud rate and closes the port
        /// before returning false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static internal bool Downloadunicodedata(SerialPort serialPort)
        {
            byte[] txBuff = new byte[3];
            int bytesToRead;
            int i;
            var baudRate = serialPort.BaudRate;
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            byte[] response = new byte[1];
            byte[] unicodeData = (byte[])resources.GetObject("Unicode_16x16_106");
            txBuff[0] = 0x1C;
            txBuff[1] = 0xCC;
            txBuff[2] = 0xAA;

            if (serialPort.IsOpen == false)
            {
                serialPort.Open();
            }

            bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }

            for (i = 0; i < 2; i++)
            {
                serialPort.Write(txBuff, i, 1);
            }

            Sleep(300);
            serialPort.BaudRate = 115200;
            serialPort.Write(txBuff, 2, 1);
            var waitStart = clock();
            while (true)
            {
                if (clock() - waitStart > 15000)
                {
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen == true)
                    {
                        serialPort.Close();
                    }
                    return false;
                }
                Application.DoEvents();
                if (serialPort.BytesToRead >= 1) { break; }
            }

            // The first reply byte is consumed here, so the next wait ends only when a second byte
            // arrives; anything else that is pending is drained afterward.
            serialPort.Read(response, 0, 1);
            waitStart = clock();
            while (true)
            {
                if (clock() - waitStart > 30000)
                {
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen == true)
                    {
                        serialPort.Close();
                    }
                    return false;
                }
                Application.DoEvents();
                if (serialPort.BytesToRead >= 1) { break; }
            }
            bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }
            Sleep(200);
            int offset = 0;
            while (true)
            {
                serialPort.Write(unicodeData, offset, 256);
                waitStart = clock();
                while (true)
                {
                    if (clock() - waitStart > 15000)
                    {
                        serialPort.BaudRate = baudRate;
                        if (serialPort.IsOpen == true)
                        {
                            serialPort.Close();
                        }
                        return false;
                    }
                    Application.DoEvents();
                    if (serialPort.BytesToRead >= 1) { break; }
                }
                serialPort.Read(response, 0, 1);
                offset = offset + 256;
                if (offset >= 2097152) { break; }
            }
            serialPort.BaudRate = baudRate;
            if (serialPort.IsOpen == true)
            {
                serialPort.Close();
            }
            return true;
        }

        /// <summary>
        /// Programs the image at buff page by page from the top address down, sending a three-byte
        /// address (upper, high, low). When deviceName contains "TD620", pages run from 261888 down
        /// to 8192: that is 992 pages, progress goes from 1 to 993, and buff must hold 262144
        /// bytes. Otherwise pages run from 524032 down to 16384: that is 1984 pages, progress ends
        /// at 1985, and buff must hold 524288 bytes. The port is closed on success and when retries
        /// run out; exceptions are not caught.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool Ispprogcmd(SerialPort port, sbyte* buff, string deviceName)
        {
            bool functionReturnValue = false;
            int i;
            byte[] txBuff = new byte[3];
            int j;

            byte[] readArray = new byte[256];
            byte[] pageCommand = { 0x01, 0x55, 0xAA };
            byte[] response = new byte[1];
            int maxProgress = 1985;
            if (deviceName.Contains("TD620"))
            {
                maxProgress = 993;
            }

            i = 1;

            if (port.IsOpen == false)
            {
                port.Open();
            }
            ClearComPortBuff(port);

            DoProgress(1, maxProgress);
            if (deviceName.Contains("TD620"))
            {
                // Worked address split: m = 261888 is 0x03FF00, which gives upper 0x03, high 0xFF
                // and low 0x00.
                for (var m = 262016 - 128; m > 7936; m = m - 256)
                {
                    short retry = 0;
                    var upperAddr = (byte)(m >> 16);
                    byte highAddr = (byte)(m >> 8);
                    byte lowAddr = (byte)m;
                    sbyte* buffOffset = buff + m;
                    while (true)
                    {
                        port.Write(pageCommand, 0, 3);
                        txBuff[0] = upperAddr;
                        txBuff[1] = highAddr;
                        txBuff[2] = lowAddr;
                        port.Write(txBuff, 0, 3);
                        for (j = 0; j < 256; j++)
                        {
                            readArray[j] = (byte)buffOffset[j];
                        }
                        port.Write(readArray, 0, 256);
                        bool received = false;
                        var waitStart = clock();
                        while (true)
                        {
                            if (clock() - waitStart > 3000)
                            {
                                break;
                            }
                            Application.DoEvents();
                            if (port.BytesToRead >= 1)
                            {
                                received = true;
                                break;
                            }
                        }
                        if (received)
                        {
                            port.Read(response, 0, 1);
                            if (response[0] == 0xAA)
                            {
                                break;
                            }
                        }
                        retry = (short)(retry + 1);
                        if (retry == 3)
                        {
                            // This branch reports retries running out in a modal message box,
                            // which blocks until it is dismissed; the other branch writes to the
                            // console.
                            MessageBox.Show("Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process with check Ignore upgrade Firmware Error.");
                            port.Close();
                            functionReturnValue = false;
                            return functionReturnValue;
                        }
                    }
                    i = i + 1;
                    DoProgress(i, maxProgress);
                }
            }
            else
            {
                // Uses the same frame and three-attempt rule as the branch above; m = 524032 is
                // 0x07FF00, which gives upper 0x07, high 0xFF and low 0x00.
                for (var m = 524032; m > (16128); m = m - 256)
                {
                    short retry = 0;
                    var upperAddr = (byte)(m >> 16);
                    byte highAddr = (byte)(m >> 8);
                    byte lowAddr = (byte)m;
                    sbyte* buffOffset = buff + m;
                    while (true)
                    {
                        port.Write(pageCommand, 0, 3);
                        txBuff[0] = upperAddr;
                        txBuff[1] = highAddr;
                        txBuff[2] = lowAddr;
                        port.Write(txBuff, 0, 3);
                        for (j = 0; j < 256; j++)
                        {
                            readArray[j] = (byte)buffOffset[j];
                        }
                        port.Write(readArray, 0, 256);
                        bool received = false;
                        var waitStart = clock();
                        while (true)
                        {
                            if (clock() - waitStart > 3000)
                            {
                                break;
                            }
                            Application.DoEvents();
                            if (port.BytesToRead >= 1)
                            {
                                received = true;
                                break;
                            }
                        }
                        if (received)
                        {
                            port.Read(response, 0, 1);
                            if (response[0] == 0xAA)
                            {
                                break;
                            }
                        }
                        retry = (short)(retry + 1);
                        if (retry == 3)
                        {
                            Console.WriteLine("Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process with check Ignore upgrade Firmware Error.");
                            port.Close();
                            functionReturnValue = false;
                            return functionReturnValue;
                        }
                    }
                    i = i + 1;
                    DoProgress(i, maxProgress);
                }
            }

            port.Close();
            functionReturnValue = true;
            return functionReturnValue;
        }

        /// <summary>
        /// Sends the fixed 15-byte sequence and waits up to 2000 ms for one reply byte; only 0xAA
        /// gives true. The port is closed on every path, and a timeout also prints "Connecting
        /// Error !". UpdateLM900 calls this at 9600 baud and waits 2000 ms afterward before it
        /// probes the boot loader again.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool Isp1stcmd(SerialPort port)
        {
            bool functionReturnValue = false;
            byte[] txBuff = new byte[15] {0x00,0x00,0x1D,0x49,0x80,
                (byte)'L',(byte)'A',(byte)'B',(byte)'A',(byte)'U',(byte)'L',(byte)'A',(byte)'B',(byte)'A',(byte)'U'};
            int bytesToRead;
            byte[] response = new byte[1];
            if (port.IsOpen == false)
            {
                port.Open();
            }
            bytesToRead = port.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                port.Read(InBuffer, 0, bytesToRead);
            }
            port.Write(txBuff, 0, txBuff.Length);
            var waitStart = clock();
            while (true)
            {
                if (clock() - waitStart > 2000)
                {
                    Console.WriteLine("Connecting Error !");
                    port.Close();
                    functionReturnValue = false;
                    return functionReturnValue;
                }

                Application.DoEvents();
                if (port.BytesToRead >= 1)
                {
                    break;
                }
            }

            port.Read(response, 0, 1);

            if (response[0] == 0xAA)
            {
                port.Close();
                functionReturnValue = true;
                return functionReturnValue;
            }
            else
            {
                port.Close();
                Console.WriteLine("Device ISP command response error.");
                functionReturnValue = false;
                return functionReturnValue;
            }
        }

        /// <summary>
        /// Sends the five-byte erase command and then requires a run of 0xAA replies: five in
        /// general, or one when deviceName contains "TD620". Each reply has its own 5000 ms wait,
        /// so five replies can take up to 25000 ms in total. The first byte that is not 0xAA, or
        /// any timeout, closes the port and returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool Isperasecmd(SerialPort port, string deviceName)
        {
            bool functionReturnValue = false;
            byte[] txBuff = new byte[5];
            int bytesToRead;
            byte[] response = new byte[1];
            var acknowledged = 0;

            txBuff[0] = 0x00;
            txBuff[1] = 0x00;
            txBuff[2] = 0x00;
            txBuff[3] = 0x55;
            txBuff[4] = 0xAA;

            if (port.IsOpen == false)
            {
                port.Open();
            }
            bytesToRead = port.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                port.Read(InBuffer, 0, bytesToRead);
            }
            port.Write(txBuff, 0, txBuff.Length);
            var finalCount = 5;
            if (deviceName.Contains("TD620"))
            {
                finalCount = 1;
            }

            // acknowledged counts the 0xAA bytes read so far, and the loop ends once it reaches
            // finalCount.
            while (true)
            {
                var waitStart = clock();
                while (true)
                {
                    if (clock() - waitStart > 5000)
                    {
                        Console.WriteLine("Connecting Error !");
                        port.Close();
                        functionReturnValue = false;
                        return functionReturnValue;
                    }
                    Application.DoEvents();
                    if (port.BytesToRead >= 1)
                    {
                        break;
                    }
                }

                port.Read(response, 0, 1);
                if (response[0] != 0xAA)
                {
                    port.Close();
                    Console.WriteLine("Device erase command response error.");
                    functionReturnValue = false;
                    return functionReturnValue;
                }
                ++acknowledged;
                if (acknowledged >= finalCount)
                {
                    break;
                }
            }

            port.Close();
            functionReturnValue = true;
            return functionReturnValue;
        }

        /// <summary>
        /// Follows the same steps as LD960WritePIDVID, but expects the reply "PID:3239" and writes
        /// its own record payloads; the 13-byte prefix and the selector bytes 0x00 to 0x03 are the
        /// same. A mismatch, including an empty reply after the 1000 ms wait, causes all four
        /// records to be written.
        /// </summary>
        static internal void LCM960WritePIDVID(SerialPort serialPort)
        {
            Sleep(1000);
            serialPort.BaudRate = 9600;
            byte[] query = new byte[3];
            byte[] response = new byte[4];
            byte[] cmd1 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', (byte)' ', (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', (byte)'\x00', (byte)'0', (byte)'3', (byte)'F', (byte)'0' };//VID
            byte[] cmd2 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', (byte)' ', (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', (byte)'\x01', (byte)'3', (byte)'2', (byte)'3', (byte)'9' };//PID
            byte[] cmd3 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', (byte)' ', (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', (byte)'\x02', (byte)'L', (byte)'C', (byte)'M', (byte)'9', (byte)'6', (byte)'0', (byte)'\x00' };//Pattern
            byte[] cmd4 = { 0x1D, (byte)'H', (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', (byte)' ', (byte)'l', (byte)'a', (byte)'b', (byte)'a', (byte)'u', 0x03, (byte)'L', (byte)'A', (byte)'B', (byte)'A', (byte)'U', (byte)' ', (byte)'P', (byte)'O', (byte)'S', (byte)' ', (byte)'L', (byte)'C', (byte)'D', (byte)'\x00' };//Interface type
            string ResponsePID;
            string PID = "PID:3239";
            query[0] = 0x1D; query[1] = (byte)'I'; query[2] = 0x2;


            if (serialPort.IsOpen == false)
            {
                serialPort.Open();
            }

            var bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }

            serialPort.Write(query, 0, 3);
            ResponsePID = "";

            bool received = false;
            var waitStart = clock();
            while (true)
            {
                if (clock() - waitStart > 1000)
                {
                    break;
                }
                Application.DoEvents();
                if (serialPort.BytesToRead >= 8)
                {
                    received = true;
                    break;
                }
            }
            if (received)
            {
                var InBufferNew = new byte[serialPort.BytesToRead];
                serialPort.Read(InBufferNew, 0, InBufferNew.Length);
                ResponsePID = Encoding.ASCII.GetString(InBufferNew);
            }

            if (ResponsePID != PID)
            {
                serialPort.Write(cmd1, 0, cmd1.Length);
                serialPort.Write(cmd2, 0, cmd2.Length);
                serialPort.Write(cmd3, 0, cmd3.Length);
                serialPort.Write(cmd4, 0, cmd4.Length);
                bool written = false;
                var recordsWaitStart = clock();
                while (true)
                {
                    if (clock() - recordsWaitStart > 2000)
                    {
                        break;
                    }
                    Application.DoEvents();
                    if (serialPort.BytesToRead >= 4)
                    {
                        written = true;
                        break;
                    }
                }
                if (written)
                {
                    serialPort.Read(response, 0, 4);
                }
                else
                {
                    Console.WriteLine("Write Product ID Error!!");
                }
            }

            bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                byte[] InBuffer = new byte[bytesToRead];
                serialPort.Read(InBuffer, 0, bytesToRead);
            }
            serialPort.Close();
            return;
        }

    }
}
