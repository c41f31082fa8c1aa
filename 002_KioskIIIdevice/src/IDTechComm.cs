/*
 * Runs one reader connection. The constructor starts a background thread that reads the stream,
 * strips the report-ID byte from each HID report and cuts the bytes into ViVO or STX frames with
 * nextFrame. Every frame is raised as DATA_OUT. A ViVO frame with command byte 0x02 goes to the
 * transaction handler while a transaction is pending; otherwise the frame goes to a caller blocked
 * in executeCommand. executeCommand serializes callers on sendLock and waits on responseArrived,
 * which only the reader thread sets. close sets closed so the loop ends before the stream is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace IDTechSDK
{
    /// <summary>
    /// One open connection to a reader. A reader thread splits the incoming bytes into frames
    /// (ViVO or STX), raises DATA_OUT for each, hands a response to the waiting command and a
    /// 02-xx response to the pending transaction.
    /// </summary>
    public class IDTechComm
    {
        /// <summary>
        /// Static, so it holds the last answer returned by executeCommand on any connection.
        /// </summary>
        public static byte[] _lastResponse;
        public static bool inRKI;
        public static int commandTimeoutValue = 3000;

        public bool firmwareUpdate, infirmwareUpdate, rkiUpdate, fileTransfer, burstMode, autoPoll, enablePassthrough;
        /// <summary>
        /// Volatile because other code sets it and the reader thread clears it.
        /// </summary>
        internal volatile bool transactionPending;

        static readonly byte[] vivoHeader = { (byte)'V', (byte)'i', (byte)'V', (byte)'O', (byte)'t', (byte)'e', (byte)'c', (byte)'h' };
        readonly IDT_DEVICE_Types deviceType;
        readonly DEVICE_INTERFACE_Types connection;
        readonly string ip;
        readonly Stream stream;
        readonly IDisposable owner;
        readonly int reportLength;
        readonly object sendLock = new object();
        readonly AutoResetEvent responseArrived = new AutoResetEvent(false);
        /// <summary>
        /// Volatile because the calling thread and the reader thread both read and write these
        /// flags.
        /// </summary>
        volatile bool waiting, closed, skipResponse;
        byte[] response;
        readonly Thread reader;

        /// <summary>
        /// reportLength is 0 for a byte stream (serial); for USB HID each report is a report-ID
        /// byte followed by reportLength - 1 bytes of frame.
        /// </summary>
        public IDTechComm(IDT_DEVICE_Types deviceType, DEVICE_INTERFACE_Types connection, string ip, Stream stream, IDisposable owner, int reportLength)
        {
            this.deviceType = deviceType;
            this.connection = connection;
            this.ip = ip ?? "";
            this.stream = stream;
            this.owner = owner;
            this.reportLength = reportLength;
            reader = new Thread(readLoop);
            // A background thread does not keep the process alive if close is never called.
            reader.IsBackground = true;
            reader.Start();
        }

        public DEVICE_INTERFACE_Types getDeviceConnection() { return connection; }
        public IDT_DEVICE_Types getDeviceType() { return deviceType; }
        public string getIP() { return ip; }
        public bool isListeningForEMV() { return transactionPending; }

        /// <summary>
        /// Nothing to pause: the reader thread hands on only awaited responses and transaction
        /// results, and frames the reader sends unasked are only reported as DATA_OUT.
        /// </summary>
        public void pauseListen(bool pause) { }

        public static IDTechComm currentComm(string ip)
        {
            return Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
        }

        /// <summary>The next command on the current connection is sent without waiting for an answer.</summary>
        public static void noResponse(string ip)
        {
            IDTechComm comm = currentComm(ip);
            if (comm != null)
                comm.skipResponse = true;
        }

        public static void forceResetUSBBus()
        {
            Profile.discoverDevice();
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool dataKeyRequired, string ip)
        {
            return sendCommand(command, ref response, dataKeyRequired, 0, ip);
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool dataKeyRequired, int timeout, string ip)
        {
            IDTechComm comm = currentComm(ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION;
            return comm.executeCommand(command, ref response, dataKeyRequired, timeout);
        }

        public RETURN_CODE insertCommand(byte[] command, ref byte[] response, bool dataKeyRequired)
        {
            return executeCommand(command, ref response, dataKeyRequired, 0);
        }

        /// <summary>
        /// Sends one command and waits up to timeout ms (commandTimeoutValue when 0) for the
        /// answer. A ViVO answer with a wrong CRC gives RETURN_CODE_UNABLE_TO_PROCESS.
        /// </summary>
        public RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool dataKeyRequired, int timeout)
        {
            lock (sendLock)
            {
                // The flag is read and cleared at once, so noResponse skips exactly one command.
                bool noAnswer = skipResponse;
                skipResponse = false;
                // Clearing the old answer and resetting the event before the write keeps a late
                // answer to an earlier, timed-out command from being taken as this one's.
                this.response = null;
                responseArrived.Reset();
                // waiting is set before the write because the reader thread stores a frame only
                // while waiting is true, and the answer can arrive before write returns.
                waiting = !noAnswer;
                IDT_Device.raise(deviceType, DeviceState.DATA_IN, command, null, RETURN_CODE.RETURN_CODE_SUCCESS);
                try
                {
                    write(command);
                }
                catch (Exception)
                {
                    // Clearing waiting stops a stray frame from being stored after a failed write.
                    waiting = false;
                    return RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION;
                }
                if (noAnswer)
                    return RETURN_CODE.RETURN_CODE_SUCCESS;
                // For example, a timeout of 0 waits commandTimeoutValue, 3000 ms by default.
                bool answered = responseArrived.WaitOne(timeout > 0 ? timeout : commandTimeoutValue);
                waiting = false;
                if (!answered)
                {
                    IDT_Device.raise(deviceType, DeviceState.COMMAND_TIMEOUT, null, null, RETURN_CODE.RETURN_CODE_COMMAND_NO_RESPONSE);
                    return RETURN_CODE.RETURN_CODE_COMMAND_NO_RESPONSE;
                }
                response = this.response;
                _lastResponse = this.response;
                // crcIsValid accepts any frame that is not ViVO, so an STX answer always gives
                // SUCCESS.
                return crcIsValid(response) ? RETURN_CODE.RETURN_CODE_SUCCESS : RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS;
            }
        }

        void write(byte[] data)
        {
            if (reportLength == 0)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
                return;
            }
            // Each report leaves byte 0 as zero for the report ID and carries up to reportLength -
            // 1 data bytes, padded with zeros. With reportLength 65, a 100-byte command goes out
            // as two reports, holding 64 and 36 bytes. Empty data writes no report.
            for (int offset = 0; offset < data.Length; offset += reportLength - 1)
            {
                byte[] report = new byte[reportLength];
                Array.Copy(data, offset, report, 1, Math.Min(reportLength - 1, data.Length - offset));
                stream.Write(report, 0, report.Length);
            }
        }

        /// <summary>The reader thread ends (within the serial read timeout) before the port is closed.</summary>
        public void close()
        {
            closed = true;
            // Joining from the reader thread itself, for example from a callback, would wait on
            // itself, so the join is skipped there.
            if (Thread.CurrentThread != reader)
                reader.Join(1000);
            try
            {
                if (owner != null)
                    owner.Dispose();
                stream.Dispose();
            }
            catch (Exception)
            {
            }
        }

        void readLoop()
        {
            List<byte> pending = new List<byte>();
            // For HID, each read returns one report, so the buffer is one report long.
            byte[] buffer = new byte[reportLength > 0 ? reportLength : 1024];
            while (!closed)
            {
                int count;
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    // A read timeout drops any partial frame, so its bytes cannot merge with the
                    // next frame.
                    pending.Clear();
                    continue;
                }
                catch (Exception)
                {
                    // Any other error ends the loop when closing; otherwise it retries after 100
                    // ms.
                    if (closed)
                        return;
                    Thread.Sleep(100);
                    continue;
                }
                // The zero padding of HID reports also lands in pending; nextFrame drops those
                // bytes because they start no frame.
                for (int i = reportLength > 0 ? 1 : 0; i < count; i++)
                    pending.Add(buffer[i]);
                byte[] frame;
                while ((frame = nextFrame(pending)) != null)
                    received(frame);
            }
        }

        void received(byte[] frame)
        {
            // The clone keeps event handlers from changing the array that may become the command's
            // answer.
            IDT_Device.raise(deviceType, DeviceState.DATA_OUT, (byte[])frame.Clone(), null, RETURN_CODE.RETURN_CODE_SUCCESS);
            // The 'V' test comes first, so frame[10] is only read on ViVO frames, which are at
            // least 16 bytes long.
            if (frame[0] == 'V' && frame[10] == 0x02 && transactionPending)
            {
                // The flag is cleared before the handoff, so each pending transaction gets one
                // result.
                transactionPending = false;
                IDT_Device.transactionResponse(this, frame);
            }
            else if (waiting)
            {
                response = frame;
                responseArrived.Set();
            }
        }

        public static bool crcIsValid(byte[] frame)
        {
            // Null frames, frames shorter than two bytes and non-ViVO frames count as valid.
            if (frame == null || frame.Length < 2 || frame[0] != 'V')
                return true;
            // The CRC covers everything but the last two bytes, which hold it high byte first.
            ushort crc = Common.crc16(frame, 0, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)(crc >> 8) && frame[frame.Length - 1] == (byte)crc;
        }

        /// <summary>
        /// Takes the first complete frame out of buffer, or returns null when none is complete.
        /// ViVO frame: "ViVOtech2\0" (or "ViVOtech3\0" and one more byte), command, status,
        /// 2-byte length, data, CRC. STX frame: 0x02, 2-byte length, payload. Bytes that start
        /// neither are dropped.
        /// </summary>
        public static byte[] nextFrame(List<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                int total = -1;
                if (buffer[0] == 0x02)
                {
                    if (buffer.Count < 3)
                        return null;
                    // For example, 02 00 05 gives a total of 8: three header bytes and five
                    // payload bytes.
                    total = 3 + buffer[1] * 256 + buffer[2];
                }
                else if (buffer[0] == 'V')
                {
                    int i = 0;
                    // Only as many bytes as have arrived are matched, so a partial header waits
                    // for more bytes. The first mismatch makes the leading 'V' be dropped.
                    while (i < buffer.Count && i < vivoHeader.Length && buffer[i] == vivoHeader[i])
                        i++;
                    bool headerOk = i == Math.Min(buffer.Count, vivoHeader.Length)
                        && (buffer.Count < 9 || buffer[8] == '2' || buffer[8] == '3')
                        && (buffer.Count < 10 || buffer[9] == 0);
                    if (headerOk)
                    {
                        int extra = buffer.Count > 8 && buffer[8] == '3' ? 1 : 0;
                        if (buffer.Count < 14 + extra)
                            return null;
                        // For example, "ViVOtech2\0" with length bytes 00 04 at offsets 12 and 13
                        // gives 16 + 4 = 20: 14 header bytes, 4 data bytes and 2 CRC bytes. With
                        // '3', the length moves one byte later and the total grows by one.
                        total = 16 + extra + buffer[12 + extra] * 256 + buffer[13 + extra];
                    }
                }
                if (total < 0)
                {
                    // Only one byte is dropped before rescanning, so a frame that starts inside
                    // discarded bytes is still found.
                    buffer.RemoveAt(0);
                    continue;
                }
                if (buffer.Count < total)
                    return null;
                byte[] frame = buffer.GetRange(0, total).ToArray();
                buffer.RemoveRange(0, total);
                return frame;
            }
            return null;
        }
    }
}
