// A stand-in for the PON optical power meter, a device: it is not the meter's firmware. It keeps
// the meter's state in memory and answers the program's frames over a serial port, with the
// program's own decode class, as ../shared/NOTES.md says the meter does.
//
// Usage: MeterStub PORT RECORDS_FILE [ADDR]
//   PORT          the serial port: one end of a virtual COM pair, or of a socat pair (/tmp/ttyB)
//   RECORDS_FILE  one record a line: name, 1310, 1490, 1550 readings, threshold number, date and time
//   ADDR          the meter's address, 1 unless given
// Typing "addr N" at its console changes the address and tells the program (CMD_PUSH_SET_ADDR).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DordeNex.Stubs
{
    internal class Record
    {
        public string Name;

        public float[] Values;

        public byte ThreNum;

        public DateTime Time;
    }

    internal class Threshold
    {
        public short Sn;

        public string Name;

        public float[] Limits;
    }

    internal static class Meter
    {
        #region 仪表状态

        private const string MachineType = "PON-OPM";

        private static readonly short[] Version = { 1, 0, 0 };

        private static readonly short[] OpmWaveList = { 850, 1300, 1310, 1490, 1550, 1625 };

        private static readonly decode port = new decode();

        private static readonly Threshold[] thresholds = new Threshold[10];

        private static readonly Dictionary<int, float> calibration = new Dictionary<int, float>();

        private static readonly Dictionary<int, float> opmCalibration = new Dictionary<int, float>();

        private static readonly int[] zero = new int[32];

        private static readonly Random darkCurrent = new Random();

        private static List<Record> records;

        /// <summary>
        /// The meter's clock, kept as its distance from this machine's.
        /// </summary>
        private static TimeSpan clockOffset;

        #endregion

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: MeterStub PORT RECORDS_FILE [ADDR]");
                return 2;
            }
            records = File.ReadAllLines(args[1]).Where(l => l.Trim() != "").Select(ParseRecord).ToList();
            ResetThresholds();
            port.addr = args.Length > 2 ? byte.Parse(args[2]) : (byte)1;
            port.add_cmd(CMDS.CMD_NULL, cmd_null);
            port.add_cmd(CMDS.CMD_SET_TIME, cmd_set_time);
            port.add_cmd(CMDS.CMD_LINK, cmd_link);
            port.add_cmd(CMDS.CMD_PUSH_READTHR, cmd_readthr);
            port.add_cmd(CMDS.CMD_PUSH_SET_THR, cmd_set_thr);
            port.add_cmd(CMDS.CMD_PUSH_UPDATA, cmd_updata);
            port.add_cmd(CMDS.CMD_PUSH_DEL, cmd_del);
            port.add_cmd(CMDS.CMD_PUSH_READrelatethr, cmd_relatethr);
            port.add_cmd(CMDS.CMD_PUSH_CAL, cmd_cal);
            port.add_cmd(CMDS.CMD_PUSH_OPM, cmd_opm);
            port.add_cmd(CMDS.CMD_PUSH_DEF_CAL, cmd_def_cal);
            port.add_cmd(CMDS.CMD_PUSH_FACTORY_RESET, cmd_factory_reset);
            port.sys_port.PortName = args[0];
            port.sys_port.Open();
            port.star_decode();
            Console.WriteLine("meter on {0}, address {1}, {2} records", args[0], port.addr, records.Count);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] == "addr" && byte.TryParse(words[1], out var newAddr))
                {
                    port.addr = newAddr;
                    port.send_cmd(CMDS.CMD_PUSH_SET_ADDR, BitConverter.GetBytes((short)newAddr), 2);
                    Console.WriteLine("address is now {0}", newAddr);
                }
            }
            // Standard input is closed: go on answering until the process is ended.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static Record ParseRecord(string line)
        {
            var fields = line.Split(',').Select(f => f.Trim()).ToArray();
            return new Record
            {
                Name = fields[0],
                Values = fields.Skip(1).Take(3).Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray(),
                ThreNum = byte.Parse(fields[4]),
                Time = DateTime.ParseExact(fields[5], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            };
        }

        private static void ResetThresholds()
        {
            for (var i = 0; i < 10; i++)
            {
                thresholds[i] = new Threshold
                {
                    Sn = (short)(i + 1),
                    Name = "THR-" + (i + 1),
                    Limits = new float[] { -8, -25, -28, -8, -25, -28, -8, -25, -28 }
                };
            }
        }

        private static void Log(string format, params object[] args)
        {
            Console.WriteLine((DateTime.Now + clockOffset).ToString("yyyy-MM-dd HH:mm:ss ") + string.Format(CultureInfo.InvariantCulture, format, args));
        }

        private static void Answer(CMDS cmd, byte[] data)
        {
            port.send_cmd(cmd, data, data == null ? 0 : data.Length);
        }

        #region 应答

        private static void cmd_null(byte[] arg, byte addr)
        {
            Log("link request: type {0}, version {1}", MachineType, string.Join(".", Version));
            var data = new byte[18 + 2 * OpmWaveList.Length];
            Encoding.ASCII.GetBytes(MachineType).CopyTo(data, 0);
            for (var i = 0; i < 3; i++)
            {
                BitConverter.GetBytes(Version[i]).CopyTo(data, 10 + 2 * i);
            }
            BitConverter.GetBytes((short)OpmWaveList.Length).CopyTo(data, 16);
            for (var i = 0; i < OpmWaveList.Length; i++)
            {
                BitConverter.GetBytes(OpmWaveList[i]).CopyTo(data, 18 + 2 * i);
            }
            Answer(CMDS.CMD_LINK, data);
        }

        private static void cmd_set_time(byte[] arg, byte addr)
        {
            var clock = new DateTime(2000 + arg[0], arg[1], arg[2], arg[3], arg[4], 0);
            clockOffset = clock - DateTime.Now;
            Log("clock set to {0:yyyy-MM-dd HH:mm}", clock);
            Answer(CMDS.CMD_SET_TIME, null);
        }

        /// <summary>
        /// The live readings: the three of the newest record, and its 1310 reading as the power
        /// meter's at the first wavelength of its list.
        /// </summary>
        private static void cmd_link(byte[] arg, byte addr)
        {
            var newest = records.OrderBy(r => r.Time).LastOrDefault();
            var values = newest == null ? new float[3] : newest.Values;
            var data = new byte[20];
            for (var i = 0; i < 3; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(data, 2 + 4 * i);
            }
            BitConverter.GetBytes(values[0]).CopyTo(data, 14);
            BitConverter.GetBytes(OpmWaveList[0]).CopyTo(data, 18);
            Answer(CMDS.CMD_PUSH_dbm, data);
        }

        private static void cmd_readthr(byte[] arg, byte addr)
        {
            var slot = arg[0];
            Log("read threshold {0}", slot);
            if (slot < 1 || slot > 10)
                return;
            var threshold = thresholds[slot - 1];
            var data = new byte[48];
            BitConverter.GetBytes(threshold.Sn).CopyTo(data, 0);
            Encoding.ASCII.GetBytes(threshold.Name.PadRight(10).Substring(0, 10)).CopyTo(data, 2);
            for (var i = 0; i < 9; i++)
            {
                BitConverter.GetBytes(threshold.Limits[i]).CopyTo(data, 12 + 4 * i);
            }
            Answer(CMDS.CMD_PUSH_READTHR, data);
        }

        private static void cmd_set_thr(byte[] arg, byte addr)
        {
            var sn = BitConverter.ToInt16(arg, 0);
            if (sn < 1 || sn > 10)
            {
                Log("set threshold {0}: no such slot", sn);
                return;
            }
            var limits = new float[9];
            for (var i = 0; i < 9; i++)
            {
                limits[i] = BitConverter.ToSingle(arg, 12 + 4 * i);
            }
            thresholds[sn - 1] = new Threshold { Sn = sn, Name = Encoding.ASCII.GetString(arg, 2, 10).Trim(), Limits = limits };
            Log("set threshold {0}: {1}, {2}", sn, thresholds[sn - 1].Name, string.Join(" ", limits));
            Answer(CMDS.CMD_PUSH_SET_THR, BitConverter.GetBytes(sn));
        }

        private static void cmd_updata(byte[] arg, byte addr)
        {
            var index = BitConverter.ToUInt16(arg, 0);
            Log("record {0} of {1}", index, records.Count);
            if (index >= records.Count)
            {
                Answer(CMDS.CMD_PUSH_UPDATA, null);
                return;
            }
            var record = records[index];
            var data = new byte[27];
            for (var i = 0; i < 3; i++)
            {
                BitConverter.GetBytes(record.Values[i]).CopyTo(data, 4 * i);
            }
            data[12] = record.ThreNum;
            data[13] = (byte)(record.Time.Year - 2000);
            data[14] = (byte)record.Time.Month;
            data[15] = (byte)record.Time.Day;
            data[16] = (byte)record.Time.Hour;
            data[17] = (byte)record.Time.Minute;
            Encoding.ASCII.GetBytes(record.Name.PadRight(8).Substring(0, 8)).CopyTo(data, 19);
            Answer(CMDS.CMD_PUSH_UPDATA, data);
        }

        private static void cmd_del(byte[] arg, byte addr)
        {
            var number = BitConverter.ToUInt16(arg, 0);
            if (number == 0xffff)
            {
                records.Clear();
                Log("all records deleted");
            }
            else if (number >= 1 && number <= records.Count)
            {
                records.RemoveAt(number - 1);
                Log("record {0} deleted, {1} left", number, records.Count);
            }
            else
            {
                Log("delete record {0}: no such record", number);
            }
            Answer(CMDS.CMD_PUSH_DEL, null);
        }

        private static void cmd_relatethr(byte[] arg, byte addr)
        {
            var row = arg[0];
            var count = (short)records.Count(r => r.ThreNum == row + 1);
            Log("records using threshold {0}: {1}", row + 1, count);
            var data = new byte[4];
            data[0] = row;
            BitConverter.GetBytes(count).CopyTo(data, 2);
            Answer(CMDS.CMD_PUSH_READrelatethr, data);
        }

        private static void cmd_cal(byte[] arg, byte addr)
        {
            var code = BitConverter.ToUInt16(arg, 0);
            calibration[code] = BitConverter.ToSingle(arg, 2);
            Log("wavelength calibration {0:x}: {1}", code, calibration[code]);
            Answer(CMDS.CMD_PUSH_CAL, new[] { arg[0], arg[1] });
        }

        private static void cmd_opm(byte[] arg, byte addr)
        {
            opmCalibration[arg[0]] = BitConverter.ToSingle(arg, 2);
            Log("power calibration at {0}nm: {1}", OpmWaveList[arg[0]], opmCalibration[arg[0]]);
            Answer(CMDS.CMD_PUSH_OPM, null);
        }

        /// <summary>
        /// Remove Dark Current: measures the dark current of each channel anew (8 values each for
        /// 1310, 1490, 1550 and the power meter) and answers with the zero table.
        /// </summary>
        private static void cmd_def_cal(byte[] arg, byte addr)
        {
            var data = new byte[4 * zero.Length];
            for (var i = 0; i < zero.Length; i++)
            {
                zero[i] = darkCurrent.Next(100);
                BitConverter.GetBytes(zero[i]).CopyTo(data, 4 * i);
            }
            Log("dark current removed: {0}", string.Join(" ", zero));
            Answer(CMDS.CMD_PUSH_ZERO, data);
        }

        private static void cmd_factory_reset(byte[] arg, byte addr)
        {
            ResetThresholds();
            calibration.Clear();
            opmCalibration.Clear();
            Log("factory reset");
            Answer(CMDS.CMD_PUSH_DEF_CAL, null);
        }

        #endregion
    }
}
