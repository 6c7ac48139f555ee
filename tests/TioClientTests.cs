/*
 * Tests drive a TioClient with no network: lines from the device are fed to parseData, and the
 * client's own output is checked in two lists. One list holds what it sends, the other holds its
 * reports. xUnit builds a fresh instance for each test, so the constructor wires every delegate
 * and initializes two channels each time, and Dispose disconnects afterwards. The connect helper
 * takes the client through the runmode and keepalive handshake, then clears both lists so
 * assertions see only later traffic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ObraDex_1_0_1;
using Xunit;

namespace ObraDex.Tests
{
    public class TioClientTests : IDisposable
    {
        private readonly TioClient client = new TioClient();
        /// <summary>
        /// Each entry is one OnTx text exactly as sent, including its trailing "\n".
        /// </summary>
        private readonly List<string> sent = new List<string>();
        private readonly List<string> events = new List<string>();

        public TioClientTests()
        {
            client.OnTx = text => record(sent, text.ToString());
            client.OnError = msg => record(events, "error " + msg);
            client.OnMessage = msg => record(events, "message " + msg);
            client.OnConnect = () => record(events, "connect");
            client.OnDisconnect = () => record(events, "disconnect");
            client.OnProtVersion = value => record(events, "protver " + value);
            client.OnParamVersion = value => record(events, "paramver " + value);
            client.OnDeviceId = value => record(events, "deviceid " + value);
            client.OnGainChange = (channel, level) => record(events, "gain " + channel + " " + level);
            client.OnHpfChange = (channel, state) => record(events, "hpf " + channel + " " + state);
            client.On48vChange = (channel, state) => record(events, "48v " + channel + " " + state);
            // With two channels, the poll in the device info test covers wire channels 0 and 1.
            client.initialize(2);
        }

        public void Dispose()
        {
            client.doDisconnect();
        }

        // Timers call the delegates from other threads.
        private static void record(List<string> list, string line)
        {
            lock (list)
            {
                list.Add(line);
            }
        }

        /// <summary>
        /// Copying under the lock lets assertions scan a stable array while timer threads may still
        /// be adding.
        /// </summary>
        private string[] snapshot(List<string> list)
        {
            lock (list)
            {
                return list.ToArray();
            }
        }

        private void connect()
        {
            client.doConnect();
            client.parseData("OK devstatus runmode \"normal\"");
            client.parseData("OK scpmode keepalive 10000");
            sent.Clear();
            events.Clear();
        }

        [Fact]
        public void ConnectHandshakeEndsConnectedAndAsksForInfo()
        {
            client.doConnect();
            client.parseData("OK devstatus runmode \"normal\"");
            // The runmode answer alone does not complete the connection; the keepalive answer
            // does.
            Assert.DoesNotContain("connect", events);
            client.parseData("OK scpmode keepalive 10000");
            Assert.Contains("connect", events);
            // The handshake sends one request after each answer, and after the keepalive reply it
            // asks for the three info items in this order.
            Assert.Equal(new[] { "devstatus runmode\n", "scpmode keepalive 10000\n", "devinfo protocolver\n", "devinfo paramsetver\n", "devinfo deviceid\n" }, sent);
        }

        [Fact]
        public void RunModeOtherThanNormalIsReportedAndSendsNoKeepalive()
        {
            client.doConnect();
            client.parseData("OK devstatus runmode \"booting\"");
            // A NOTIFY of the run mode is handled like the OK answer, and each non-normal mode
            // yields an error naming it capitalized.
            client.parseData("NOTIFY devstatus runmode \"update\"");
            Assert.Contains("error Tio is in Booting Mode !!!", events);
            Assert.Contains("error Tio is in Update Mode !!!", events);
            Assert.DoesNotContain("connect", events);
            Assert.Equal(new[] { "devstatus runmode\n" }, sent);
        }

        [Fact]
        public void DeviceInfoIsReportedWithoutQuotesAndDeviceIdStartsThePoll()
        {
            connect();
            client.parseData("OK devinfo protocolver \"1.0\"");
            client.parseData("OK devinfo paramsetver \"1.0.0\"");
            // No send follows the first two info answers; only the device ID answer starts the
            // poll.
            Assert.Empty(sent);
            client.parseData("OK devinfo deviceid \"STANDIN-0001\"");
            Assert.Equal(new[] { "protver 1.0", "paramver 1.0.0", "deviceid STANDIN-0001" }, events);
            // The poll gets three parameters per channel, with a zero-based channel and a trailing
            // space before "\n".
            Assert.Equal(new[]
            {
                "get IO:Current/InCh/HAGain 0 0 \n", "get IO:Current/InCh/HPFOn 0 0 \n", "get IO:Current/InCh/48VOn 0 0 \n",
                "get IO:Current/InCh/HAGain 1 0 \n", "get IO:Current/InCh/HPFOn 1 0 \n", "get IO:Current/InCh/48VOn 1 0 \n",
            }, sent);
        }

        [Fact]
        public void SetsAreSentZeroBasedOnlyWhileConnected()
        {
            // Before the handshake completes, a set produces no output at all.
            client.setGain(3, -12);
            Assert.Empty(sent);
            connect();
            client.setGain(3, -12);
            client.setHpf(3, 1);
            client.set48V(1, 0);
            // Channel 3 goes out as 2 and channel 1 as 0, so the wire is one lower than the
            // caller's number.
            Assert.Equal(new[] { "set IO:Current/InCh/HAGain 2 0 -12\n", "set IO:Current/InCh/HPFOn 2 0 1\n", "set IO:Current/InCh/48VOn 0 0 0\n" }, sent);
        }

        [Fact]
        public void ChannelStateIsReportedOneBasedWhileConnected()
        {
            // A notification before connecting raises no gain event.
            client.parseData("NOTIFY set IO:Current/InCh/HAGain 2 0 -12");
            Assert.DoesNotContain(events, e => e.StartsWith("gain"));
            connect();
            client.parseData("OK get IO:Current/InCh/HAGain 2 0 -120");
            client.parseData("NOTIFY set IO:Current/InCh/HPFOn 2 0 1");
            client.parseData("OK set IO:Current/InCh/48VOn 0 0 0");
            // A line starting "OKm" yields no event, and neither does a 48V value of -1, so only
            // three events remain.
            client.parseData("OKm set IO:Current/InCh/HPFOn 1 0 2");
            client.parseData("OK get IO:Current/InCh/48VOn 1 0 -1");
            Assert.Equal(new[] { "gain 3 -120", "hpf 3 1", "48v 1 0" }, events);
        }

        [Fact]
        public void LinkWatchKeepsAnsweredLinkAndDropsSilentOne()
        {
            connect();
            Stopwatch watch = Stopwatch.StartNew();
            // The wait for the first keepalive, a bare "\n", is polled every 50 ms and capped at 9
            // s.
            while (!snapshot(sent).Contains("\n") && watch.ElapsedMilliseconds < 9000)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(new[] { "\n" }, snapshot(sent));
            // Any reply counts as answering the keepalive, even an ERROR line.
            client.parseData("ERROR unknown command");
            // The wait ends once the client asks for the run mode again, which happens after it
            // drops the link.
            while (!snapshot(sent).Contains("devstatus runmode\n") && watch.ElapsedMilliseconds < 20000)
            {
                Thread.Sleep(50);
            }
            // The answered keepalive keeps the link; the second, unanswered one drops it 2 s later.
            Assert.InRange(watch.ElapsedMilliseconds, 17500, 19500);
            // The drop sends a new run mode query, the first step of a fresh handshake.
            Assert.Equal(new[] { "\n", "\n", "devstatus runmode\n" }, snapshot(sent));
            // Message texts are filtered out; the drop reports a disconnect and then empties all
            // three info values.
            Assert.Equal(new[] { "disconnect", "protver ", "paramver ", "deviceid " }, snapshot(events).Where(e => !e.StartsWith("message")));
        }

        [Fact]
        public void DisconnectReportsAndClearsInfo()
        {
            connect();
            client.doDisconnect();
            client.setGain(1, 0);
            Assert.Empty(sent);
            // A requested disconnect first reports the stop message, then clears the info values,
            // and later sets send nothing.
            Assert.Equal(new[] { "message Stop Connection...", "disconnect", "protver ", "paramver ", "deviceid " }, events);
        }
    }
}
