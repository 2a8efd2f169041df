using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace DordeNex
{
    /// <summary>
    /// The commands of the serial frame. The program and the meter use the same numbers.
    /// </summary>
    public enum CMDS : byte
    {
        CMD_NULL,
        CMD_LINK,
        CMD_PUSH_CAL,
        CMD_PUSH_FAC_CAL,
        CMD_PUSH_OPM,
        CMD_PUSH_DEF_CAL,
        CMD_PUSH_FACTORY_RESET,
        CMD_PUSH_SET_ADDR,
        CMD_PUSH_UPDATA,
        CMD_PUSH_ZERO,
        CMD_PUSH_READTHR,
        CMD_PUSH_READrelatethr,
        CMD_PUSH_SET_THR,
        CMD_PUSH_DEL,
        CMD_SET_TIME,
        CMD_PUSH_dbm
    }

    /// <summary>
    /// The serial frame: 0xAA 0x55, addr, cmd, len (2 bytes, little-endian), payload (len bytes),
    /// sum, the low byte of the sum of every byte from addr to the end of the payload.
    /// </summary>
    public class decode
    {
        #region 成员变量

        private const int HeadLength = 6;

        /// <summary>
        /// The address that send_cmd writes into each frame, 0 for the program.
        /// </summary>
        public byte addr;

        public readonly SerialPort sys_port = new SerialPort();

        private readonly Dictionary<CMDS, Action<byte[], byte>> handlers = new Dictionary<CMDS, Action<byte[], byte>>();

        private readonly List<byte> rxBuff = new List<byte>();

        private readonly object sendLock = new object();

        #endregion

        public void add_cmd(CMDS cmd, Action<byte[], byte> handler)
        {
            lock (handlers)
            {
                handlers[cmd] = handler;
            }
        }

        /// <summary>
        /// Starts the receive thread. It reads sys_port while it is open and waits while it is
        /// closed, so it lives through Close and a later Open.
        /// </summary>
        public void star_decode()
        {
            var thread = new Thread(ReceiveLoop) { IsBackground = true };
            thread.Start();
        }

        public void send_cmd(CMDS cmd, byte[] data, int len)
        {
            var frame = new byte[HeadLength + len + 1];
            frame[0] = 0xaa;
            frame[1] = 0x55;
            frame[2] = addr;
            frame[3] = (byte)cmd;
            frame[4] = (byte)len;
            frame[5] = (byte)(len >> 8);
            if (len > 0)
                Array.Copy(data, 0, frame, HeadLength, len);
            frame[HeadLength + len] = CheckSum(frame, 2, HeadLength + len);
            lock (sendLock)
            {
                if (!sys_port.IsOpen)
                    return;
                sys_port.Write(frame, 0, frame.Length);
            }
        }

        private static byte CheckSum(IList<byte> frame, int start, int end)
        {
            byte sum = 0;
            for (var i = start; i < end; i++)
            {
                sum += frame[i];
            }
            return sum;
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[1024];
            while (true)
            {
                var count = 0;
                try
                {
                    if (sys_port.IsOpen && sys_port.BytesToRead > 0)
                        count = sys_port.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    // The port was closed while it was being read; the loop waits for the next Open.
                }
                if (count == 0)
                {
                    if (!sys_port.IsOpen)
                        rxBuff.Clear();
                    Thread.Sleep(10);
                    continue;
                }
                for (var i = 0; i < count; i++)
                {
                    rxBuff.Add(buffer[i]);
                }
                ParseFrames();
            }
        }

        /// <summary>
        /// Takes each whole frame off the front of rxBuff. A frame whose sum is wrong is dropped.
        /// </summary>
        private void ParseFrames()
        {
            while (true)
            {
                var start = 0;
                while (start + 1 < rxBuff.Count && !(rxBuff[start] == 0xaa && rxBuff[start + 1] == 0x55))
                {
                    start++;
                }
                rxBuff.RemoveRange(0, start);
                if (rxBuff.Count < HeadLength)
                    return;
                var len = rxBuff[4] + rxBuff[5] * 256;
                if (rxBuff.Count < HeadLength + len + 1)
                    return;
                var frameAddr = rxBuff[2];
                var cmd = (CMDS)rxBuff[3];
                var good = CheckSum(rxBuff, 2, HeadLength + len) == rxBuff[HeadLength + len];
                var arg = len == 0 ? null : rxBuff.GetRange(HeadLength, len).ToArray();
                rxBuff.RemoveRange(0, HeadLength + len + 1);
                if (!good)
                    continue;
                Action<byte[], byte> handler;
                lock (handlers)
                {
                    handlers.TryGetValue(cmd, out handler);
                }
                if (handler != null)
                    handler(arg, frameAddr);
            }
        }
    }
}
