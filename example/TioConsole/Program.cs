// Example host: does the part of the Crestron control system's program that loads TioClient.
// It opens the TCP connection to the device, wires the delegates, passes each received line to
// parseData and turns typed commands into the public calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObraDex_1_0_1;

namespace TioConsole
{
    class Program
    {
        private const string COMMANDS = "Commands: connect, disconnect, gain <ch> <value>, hpf <ch> <0|1>, 48v <ch> <0|1>, quit";

        static void Main(string[] args)
        {
            // Each default applies only when its argument is absent; a present but non-numeric
            // port or channel count makes int.Parse or ushort.Parse throw and ends the program
            // before anything connects.
            string host = args.Length > 0 ? args[0] : "localhost";
            int port = args.Length > 1 ? int.Parse(args[1]) : 49280;
            ushort channels = args.Length > 2 ? ushort.Parse(args[2]) : (ushort)16;

            // This constructor connects synchronously and throws if the host does not accept, so
            // every later step can assume an open stream.
            TcpClient connection = new TcpClient(host, port);
            NetworkStream stream = connection.GetStream();
            object sendLock = new object();

            TioClient tio = new TioClient();
            // The channel count given here sets how many channels the client handles.
            tio.initialize(channels);
            // Timers send from other threads, so writes go under one lock.
            tio.OnTx = text =>
            {
                // The SimplSharpString becomes plain text through ToString, and ASCII encoding
                // turns any non-ASCII character into '?'.
                byte[] bytes = Encoding.ASCII.GetBytes(text.ToString());
                // Without the lock, a console command and a timer send could interleave their
                // bytes on the one stream.
                lock (sendLock)
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            };
            tio.OnError = msg => Console.WriteLine("Error: " + msg);
            tio.OnMessage = msg => Console.WriteLine("Message: " + msg);
            tio.OnConnect = () => Console.WriteLine("Connected");
            tio.OnDisconnect = () => Console.WriteLine("Disconnected");
            tio.OnProtVersion = version => Console.WriteLine("Protocol version: " + version);
            tio.OnParamVersion = version => Console.WriteLine("Parameter set version: " + version);
            tio.OnDeviceId = id => Console.WriteLine("Device ID: " + id);
            tio.OnGainChange = (channel, level) => Console.WriteLine("Gain {0}: {1}", channel, level);
            tio.OnHpfChange = (channel, state) => Console.WriteLine("HPF {0}: {1}", channel, state);
            tio.On48vChange = (channel, state) => Console.WriteLine("48V {0}: {1}", channel, state);

            // The reader runs as a background thread so that leaving Main on "quit" ends the
            // process without waiting for it.
            new Thread(() =>
            {
                // ReadLine splits on "\n" and drops a "\r" before it.
                StreamReader reader = new StreamReader(stream);
                string received;
                // ReadLine returns null once the device closes the connection, which ends the
                // loop.
                while ((received = reader.ReadLine()) != null)
                {
                    // Each line reaches parseData without its terminator, and the client's
                    // delegates then run on this reader thread alongside the console loop.
                    tio.parseData(received);
                }
                Console.WriteLine("Connection closed by the device");
                // Exit ends the whole process, including the main loop blocked in
                // Console.ReadLine.
                Environment.Exit(1);
            }) { IsBackground = true }.Start();

            Console.WriteLine(COMMANDS);
            string line;
            // The loop ends on end of input or a trimmed "quit"; the connection is not closed
            // here.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // RemoveEmptyEntries collapses repeated spaces, so "gain  3  -12" still gives the
                // three words gain, 3 and -12.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                ushort channel = 0;
                ushort state;
                short level;
                // The channel is passed on as typed; the tests expect channel 3 to go out on the
                // wire as 2.
                bool channelCommand = words.Length == 3 && ushort.TryParse(words[1], out channel);
                // The whole trimmed line must match, so "connect now" falls through to the usage
                // text.
                if (line.Trim() == "connect")
                {
                    tio.doConnect();
                }
                else if (line.Trim() == "disconnect")
                {
                    tio.doDisconnect();
                }
                else if (channelCommand && words[0] == "gain" && short.TryParse(words[2], out level))
                {
                    tio.setGain(channel, level);
                }
                else if (channelCommand && words[0] == "hpf" && ushort.TryParse(words[2], out state))
                {
                    tio.setHpf(channel, state);
                }
                else if (channelCommand && words[0] == "48v" && ushort.TryParse(words[2], out state))
                {
                    tio.set48V(channel, state);
                }
                else
                {
                    Console.WriteLine(COMMANDS);
                }
            }
        }
    }
}
