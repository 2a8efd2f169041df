/*
 * The fixture starts socat to join two pseudo-terminals and points one decode at each end. On the
 * program side it registers one handler per command, and each handler queues the command, payload
 * and address. Each test writes from the meter side and takes frames off the queue through Next.
 * xUnit builds a new instance for each test, so every test gets its own socat pair and ports,
 * which Dispose closes before ending socat.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DordeNex;
using Xunit;

namespace DordeNex.Tests
{
    /// <summary>
    /// Two decode objects on the two ends of a socat pair of serial ports.
    /// </summary>
    public sealed class DecodeTests : IDisposable
    {
        private readonly Process socat;

        private readonly decode program = new decode();

        private readonly decode meter = new decode { addr = 7 };

        private readonly BlockingCollection<Tuple<CMDS, byte[], byte>> received = new BlockingCollection<Tuple<CMDS, byte[], byte>>();

        public DecodeTests()
        {
            // The random eight-character suffix keeps apart the link names of fixtures that exist
            // at the same time.
            var name = Path.Combine(Path.GetTempPath(), "dordenex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            socat = Process.Start("socat", $"pty,raw,echo=0,link={name}A pty,raw,echo=0,link={name}B");
            // socat makes the links a little after it starts, so this waits up to 100 times 50 ms,
            // five seconds, for both to appear.
            for (var i = 0; i < 100 && !(File.Exists(name + "A") && File.Exists(name + "B")); i++)
            {
                Thread.Sleep(50);
            }
            program.sys_port.PortName = name + "A";
            meter.sys_port.PortName = name + "B";
            foreach (CMDS cmd in Enum.GetValues(typeof(CMDS)))
            {
                var c = cmd;
                // Each handler records the command it was registered for, so the tuple shows which
                // handler ran.
                program.add_cmd(c, (arg, addr) => received.Add(Tuple.Create(c, arg, addr)));
            }
            // The receive thread starts before Open, and it waits while the port is closed.
            program.star_decode();
            program.sys_port.Open();
            meter.sys_port.Open();
        }

        public void Dispose()
        {
            program.sys_port.Close();
            meter.sys_port.Close();
            socat.Kill();
            socat.WaitForExit();
        }

        private Tuple<CMDS, byte[], byte> Next()
        {
            Assert.True(received.TryTake(out var frame, 3000), "no frame arrived");
            return frame;
        }

        [Fact]
        public void Frame_reaches_the_handler_of_its_command_with_payload_and_address()
        {
            var payload = new byte[300];
            for (var i = 0; i < payload.Length; i++)
            {
                payload[i] = (byte)(i * 7);
            }
            // A 300-byte payload uses both length bytes: 300 is 44 + 1 × 256, so frame[4] is 44
            // and frame[5] is 1.
            meter.send_cmd(CMDS.CMD_PUSH_UPDATA, payload, payload.Length);
            meter.send_cmd(CMDS.CMD_PUSH_DEL, null, 0);

            var first = Next();
            Assert.Equal(CMDS.CMD_PUSH_UPDATA, first.Item1);
            Assert.Equal(payload, first.Item2);
            // Item3 is the frame's addr byte, which send_cmd copies from the meter's addr, 7.
            Assert.Equal(7, first.Item3);
            var second = Next();
            Assert.Equal(CMDS.CMD_PUSH_DEL, second.Item1);
            // A zero-length payload reaches the handler as null, not as an empty array.
            Assert.Null(second.Item2);
        }

        [Fact]
        public void Frame_with_a_wrong_sum_is_dropped_and_the_next_arrives()
        {
            // addr 1, CMD_PUSH_SET_THR, len 1, payload 5; the right sum would be 1 + 12 + 1 + 5.
            var bad = new byte[] { 0xaa, 0x55, 1, (byte)CMDS.CMD_PUSH_SET_THR, 1, 0, 5, 0 };
            // Writing straight to the port sends the wrong sum, 0, unchanged. The whole frame is
            // dropped, and parsing goes on after it.
            meter.sys_port.Write(bad, 0, bad.Length);
            meter.send_cmd(CMDS.CMD_PUSH_SET_THR, new byte[] { 6 }, 1);

            var frame = Next();
            Assert.Equal(new byte[] { 6 }, frame.Item2);
            // The 300 ms wait shows that the bad frame caused no handler call of its own.
            Assert.False(received.TryTake(out _, 300));
        }

        [Fact]
        public void Receiving_goes_on_after_Close_and_Open()
        {
            // While the port is closed, the receive loop clears its buffer and sleeps until the
            // next Open.
            program.sys_port.Close();
            Thread.Sleep(100);
            program.sys_port.Open();
            meter.send_cmd(CMDS.CMD_LINK, new byte[] { 1, 2 }, 2);

            Assert.Equal(CMDS.CMD_LINK, Next().Item1);
        }

        [Fact]
        public void Send_on_a_closed_port_does_nothing()
        {
            // The port is never opened, so send_cmd builds each frame and returns without writing.
            // The test passes as long as neither call throws.
            var closed = new decode();
            closed.send_cmd(CMDS.CMD_NULL, null, 0);
            closed.send_cmd(CMDS.CMD_LINK, new byte[] { 0xff, 0xff }, 2);
        }
    }
}
