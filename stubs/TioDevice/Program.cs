// Stand-in for the Tio stage box, a device that does not run here: a TCP server on 127.0.0.1
// that answers the commands TioClient sends and keeps gain, HPF and 48V for 16 input channels.
// Lines typed on its console are handled as from the device's front panel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace TioDevice
{
    class Program
    {
        private static readonly string[] parameterNames = { "HAGain", "HPFOn", "48VOn" };
        private static readonly Regex parameterLine = new Regex(@"^(get|set) (IO:Current/InCh/(HAGain|HPFOn|48VOn) (\d{1,2}) 0)(?: (-?\d{1,5}))?$");
        private static readonly Dictionary<string, string> deviceInfo = new Dictionary<string, string>
        {
            { "protocolver", "1.0" },
            { "paramsetver", "1.0.0" },
            { "deviceid", "STANDIN-0001" },
        };

        // Values per channel and parameter; everything below is used under the lock on clients.
        private static readonly int[,] values = new int[16, 3];
        private static readonly List<StreamWriter> clients = new List<StreamWriter>();
        private static string runMode;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 49280;
            runMode = args.Length > 1 ? args[1] : "normal";
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Tio stand-in on 127.0.0.1:{0}, run mode {1}", port, runMode);
            new Thread(frontPanel) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void frontPanel()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (clients)
                {
                    Console.WriteLine(handle(line, null));
                }
            }
        }

        private static void serve(TcpClient client)
        {
            string name = client.Client.RemoteEndPoint.ToString();
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream) { NewLine = "\n", AutoFlush = true };
            lock (clients)
            {
                clients.Add(writer);
            }
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("{0}: {1}", name, line);
                    lock (clients)
                    {
                        writer.WriteLine(handle(line, writer));
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            lock (clients)
            {
                clients.Remove(writer);
            }
            client.Close();
        }

        /// <summary>
        /// Answers one line. from is the client that sent it, or null for the front panel, which
        /// alone may change the run mode and whose sets are notified to every client.
        /// </summary>
        private static string handle(string line, StreamWriter from)
        {
            string text = line.Trim();
            string value;
            if (text == "devstatus runmode")
            {
                return "OK devstatus runmode \"" + runMode + "\"";
            }
            if (from == null && text.StartsWith("devstatus runmode "))
            {
                runMode = text.Substring("devstatus runmode ".Length).Trim();
                notify("NOTIFY devstatus runmode \"" + runMode + "\"", null);
                return "OK devstatus runmode \"" + runMode + "\"";
            }
            if (Regex.IsMatch(text, @"^scpmode keepalive \d+$"))
            {
                return "OK " + text;
            }
            if (text.StartsWith("devinfo ") && deviceInfo.TryGetValue(text.Substring("devinfo ".Length), out value))
            {
                return "OK " + text + " \"" + value + "\"";
            }
            Match match = parameterLine.Match(text);
            int channel = match.Success ? int.Parse(match.Groups[4].Value) : 16;
            if (channel < 16)
            {
                string address = match.Groups[2].Value;
                int parameter = Array.IndexOf(parameterNames, match.Groups[3].Value);
                if (match.Groups[1].Value == "get" && !match.Groups[5].Success)
                {
                    return "OK get " + address + " " + values[channel, parameter];
                }
                if (match.Groups[1].Value == "set" && match.Groups[5].Success)
                {
                    values[channel, parameter] = int.Parse(match.Groups[5].Value);
                    notify("NOTIFY set " + address + " " + values[channel, parameter], from);
                    return "OK set " + address + " " + values[channel, parameter];
                }
            }
            return "ERROR unknown command";
        }

        // Sends a line to every client but the one given.
        private static void notify(string line, StreamWriter except)
        {
            foreach (StreamWriter client in clients)
            {
                try
                {
                    if (client != except)
                    {
                        client.WriteLine(line);
                    }
                }
                catch (IOException)
                {
                    // The client went away; its own thread removes it.
                }
            }
        }
    }
}
