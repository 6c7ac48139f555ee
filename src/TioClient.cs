/*
 * Drives a line-based text protocol to a TiO device: commands are built here and handed out
 * through OnTx, while the caller feeds each received line into parseData and gets results back
 * through the On... delegates. A connection comes up in stages. doConnect asks for the run mode
 * and repeats that every 15 s until a "normal" reply arrives, then keepalive mode is requested;
 * its acknowledgement marks the link connected and requests device info, and the device ID reply
 * starts a poll of every channel. While connected, an 8 s repeating timer sends an empty line and
 * arms a 2 s one-shot that any received line cancels; if it expires, the link drops and, unless
 * doDisconnect cleared the connecting flag, the handshake restarts. Every delegate must be
 * assigned before use, since each is invoked without a null check.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;                          // For Basic SIMPL# Classes

namespace ObraDex_1_0_1
{ 
    public class TioClient 
    {

        // Delegates
        public delegate void ErrorHandler(SimplSharpString errMsg);
        /// <summary>
        /// Text handlers receive a SimplSharpString; the info handlers also receive an empty string
        /// whenever the link goes down.
        /// </summary>
        public delegate void MsgHandler(SimplSharpString statusMsg);
        public delegate void txHandler(SimplSharpString sendString);
        public delegate void infoHandlerProtocolVersion(SimplSharpString protocolVersion);
        public delegate void infoHandlerParamSetVersion(SimplSharpString paramSetVersion);
        public delegate void infoHandlerDeviceId(SimplSharpString deviceId);
        /// <summary>
        /// The index given to these handlers is already converted back to 1-based; the state given
        /// to the HPF and 48V handlers is only ever 0 or 1.
        /// </summary>
        public delegate void gainHandler(ushort index, short level);
        public delegate void hpfHandler(ushort index, ushort state);
        public delegate void v48Handler(ushort index, ushort state);
        public delegate void connectHandler();
        public delegate void disconnectHandler();

        // Properties
        public ErrorHandler OnError { get; set; }
        public MsgHandler OnMessage { get; set; }
        public connectHandler OnConnect { get; set; }
        public disconnectHandler OnDisconnect { get; set; }
        public gainHandler OnGainChange { get; set; }
        public hpfHandler OnHpfChange { get; set; }
        public v48Handler On48vChange { get; set; }
        public txHandler OnTx { get; set; }
        public infoHandlerProtocolVersion OnProtVersion { get; set; }
        public infoHandlerParamSetVersion OnParamVersion { get; set; }
        public infoHandlerDeviceId OnDeviceId { get; set; }

        // Private variables

        private const int CONNECT_TIMER = 15000;
        /// <summary>
        /// All three are milliseconds as passed to CTimer: connect retry period, keepalive period,
        /// and the wait for any answer after a keepalive.
        /// </summary>
        private const int KEEPALIVE_TIMER = 8000;
        private const int NO_ANSWER_TIMER = 2000;

        /// <summary>
        /// Each timer is created on its first start and then reused through Reset; Stop leaves the
        /// object in place.
        /// </summary>
        private CTimer connectTimer = null;
        private CTimer keepaliveTimer = null;
        private CTimer noAnswerTimer = null;

        /// <summary>
        /// Set by doConnect and cleared by doDisconnect; tells noAnswerTimerEvent whether to
        /// restart the handshake after a lost link.
        /// </summary>
        private bool connecting = false;

        /// <summary>
        /// True from the keepalive acknowledgement until the next disconnect; the setters and
        /// tioParseParameter do nothing while it is false.
        /// </summary>
        private bool isConnected = false;

        /// <summary>
        /// Set through initialize; tioPollStatus queries channels 1 up to this value, so zero polls
        /// nothing.
        /// </summary>
        private int numberOfChannels;

        // TiO Module Functions

        public TioClient()
        {
        }

        private void tioSend(string msg)
        {
            // Each command is one newline-terminated line; an empty msg yields a bare newline,
            // which serves as the keepalive.
            msg = msg + "\n";
            OnTx(msg);
        }
        private void tioSendKeepAlive()
        {
            tioSend("");
        }
        private void tioSendRunMode()
        {
            tioSend("devstatus runmode");
        }
        private void tioSetKeepAlive()
        {
            tioSend("scpmode keepalive 10000");
        }
        private void tioSetGain(ushort index, short value)
        {
            // Writes are dropped, not queued, while the link is down.
            if (isConnected)
            {
                // Public indexes are 1-based and the protocol is 0-based: setGain(3, -20) sends
                // "set IO:Current/InCh/HAGain 2 0 -20".
                index--;
                tioSend(string.Format("set IO:Current/InCh/HAGain {0} 0 {1}", index, value));
            }
        }
        private void tioSetHpf(ushort index, ushort value)
        {
            if (isConnected)
            {
                index--;
                tioSend(string.Format("set IO:Current/InCh/HPFOn {0} 0 {1}", index, value));
            }
        }
        private void tioSet48V(ushort index, ushort value)
        {
            if (isConnected)
            {
                index--;
                tioSend(string.Format("set IO:Current/InCh/48VOn {0} 0 {1}", index, value));
            }
        }
        private void tioGetGain(ushort channel)
        {
            // Gets are sent whatever the connection state; tioGetGain(1) asks for protocol channel
            // 0.
            channel--;
            tioSend(string.Format("get IO:Current/InCh/HAGain {0} 0 ", channel));
        }
        private void tioGetHpf(ushort channel)
        {
            channel--;
            tioSend(string.Format("get IO:Current/InCh/HPFOn {0} 0 ", channel));
        }
        private void tioGet48V(ushort channel)
        {
            channel--;
            tioSend(string.Format("get IO:Current/InCh/48VOn {0} 0 ", channel));
        }

        private void tioPollStatus()
        {
            // Three queries per channel, so 8 channels send 24 lines; replies come back through
            // parseData.
            for (ushort i = 1; i <= numberOfChannels; i++)
            {
                tioGetGain(i);
                tioGetHpf(i);
                tioGet48V(i);
            }
        }

        private void tioGetInfo()
        {
            // The deviceid reply is the one that triggers the channel poll in tioParseData.
            tioSend("devinfo protocolver");
            tioSend("devinfo paramsetver");
            tioSend("devinfo deviceid");
        }

        private void tioClearInfo()
        {
            OnProtVersion("");
            OnParamVersion("");
            OnDeviceId("");
        }

        private void tioSetConnected()
        {
            // Starting the periodic keepalive here is what lets a silent device be detected later.
            isConnected = true;
            OnConnect();
            startKeepaliveTimer();
        }
        private void tioSetDisconnected()
        {
            // Also pushes empty strings to the info handlers so stale device info is cleared.
            isConnected = false;
            OnDisconnect();
            tioClearInfo();
            stopKeepaliveTimer();
        }

        private void tioDoDisconnect()
        {
            OnMessage("Stop Connection...");
            // All three timers stop so no retry, keepalive or no-answer event fires after a manual
            // disconnect.
            stopConnectTimer();
            stopKeepaliveTimer();
            stopNoAnswerTimer();
            tioSetDisconnected();
        }
        private void tioDoConnect()
        {
            OnMessage("Starting Connection...");
            // The first run-mode request goes out at once; the connect timer then repeats it until
            // a "normal" reply stops it.
            tioSendRunMode();
            startConnectTimer();
        }

        private void startConnectTimer()
        {
            // The CTimer constructor starts a one-shot; the Reset with a repeat period turns it
            // into a timer that fires every CONNECT_TIMER.
            if (connectTimer != null)
            {
                connectTimer.Reset(CONNECT_TIMER, CONNECT_TIMER);
            }
            else
            {
                connectTimer = new CTimer(connectTimerEvent, CONNECT_TIMER);
                connectTimer.Reset(CONNECT_TIMER, CONNECT_TIMER);
            }
        }
        private void stopConnectTimer()
        {
            if (connectTimer != null)
            {
                connectTimer.Stop();
            }
        }
        private void connectTimerEvent(object o)
        {
            tioSendRunMode();
        }

        private void startKeepaliveTimer()
        {
            if (keepaliveTimer != null)
            {
                keepaliveTimer.Reset(KEEPALIVE_TIMER, KEEPALIVE_TIMER);
            }
            else
            {
                keepaliveTimer = new CTimer(keepaliveTimerEvent, KEEPALIVE_TIMER);
                keepaliveTimer.Reset(KEEPALIVE_TIMER, KEEPALIVE_TIMER);
            }
        }
        private void stopKeepaliveTimer()
        {
            if (keepaliveTimer != null)
            {
                keepaliveTimer.Stop();
            }
        }
        private void keepaliveTimerEvent(object o)
        {
            // The no-answer timer is armed before sending so that a quick reply still finds it
            // running and stops it.
            startNoAnswerTimer();
            tioSendKeepAlive();
        }

        private void startNoAnswerTimer()
        {
            if (noAnswerTimer != null)
            {
                // Reset without a repeat period keeps it one-shot: it fires 2 s after the
                // keepalive unless tioParseData stops it first.
                noAnswerTimer.Reset(NO_ANSWER_TIMER);
            }
            else
            {
                noAnswerTimer = new CTimer(noAnswerTimerEvent, NO_ANSWER_TIMER);
            }
        }
        private void stopNoAnswerTimer()
        {
            if (noAnswerTimer != null)
            {
                noAnswerTimer.Stop();
            }
        }
        private void noAnswerTimerEvent(object o)
        {
            // Reached only when nothing at all was received within 2 s of a keepalive.
            tioSetDisconnected();
            stopNoAnswerTimer();
            // Reconnects only if doDisconnect has not been called; the handshake restarts from the
            // run-mode request.
            if (connecting)
            {
                tioSendRunMode();
                startConnectTimer();
            }
        }

        private void tioParseProtocolVersion(string data)
        {
            // Strips the reply prefix and quotes, so OK devinfo protocolver "X" reports X.
            data = data.Replace("OK devinfo protocolver", "");
            data = data.Replace("\"", "");
            data = data.Trim();
            OnProtVersion(data);
        }
        private void tioParseParamsetVersion(string data)
        {
            data = data.Replace("OK devinfo paramsetver", "");
            data = data.Replace("\"", "");
            data = data.Trim();
            OnParamVersion(data);
        }
        private void tioParseDeviceID(string data)
        {
            data = data.Replace("OK devinfo deviceid", "");
            data = data.Replace("\"", "");
            data = data.Trim();
            OnDeviceId(data);
        }

        private void tioParseRunMode(string data)
        {
            // Each mode word is checked separately. Only "normal" advances the handshake by
            // stopping the retries and requesting keepalive mode; the others only report an error
            // while the connect timer keeps retrying.
            if (data.Contains("normal"))
            {
                OnMessage("Tio is in Normal Mode !!!");
                stopConnectTimer();
                tioSetKeepAlive();
            }
            if (data.Contains("update"))
            {
                OnError("Tio is in Update Mode !!!");
            }
            if (data.Contains("emergency"))
            {
                OnError("Tio is in Emergency Mode !!!");
            }
            if (data.Contains("booting"))
            {
                OnError("Tio is in Booting Mode !!!");
            }
            if (data.Contains("diagnostics"))
            {
                OnError("Tio is in Diagnostics Mode !!!");
            }
        }
        private void tioParseParameter(string data)
        {
            if (isConnected)
            {
                // Trace: "OK get IO:Current/InCh/HAGain 2 0 -20" becomes "Current/InCh/HAGain 2 0
                // -20". tokens[2] is "HAGain 2 0 -20", so elements gives index 2, which becomes 3
                // after the increment, and value -20.
                data = data.Substring(data.IndexOf(':') + 1);
                data = data.Trim();
                string[] tokens = data.Split('/');

                if (tokens[0] == "Current" & tokens[1] == "InCh")
                {
                    data = tokens[2].Trim();
                    string[] elements = data.Split(' ');
                    ushort index = ushort.Parse(elements[1]);
                    short value = short.Parse(elements[3]);
                    index++;
                    if (elements[0] == "HAGain")
                    {
                        OnGainChange(index, value);
                    }
                    else if (elements[0] == "HPFOn")
                    {
                        // HPF and 48V values other than 0 or 1 are ignored.
                        if (value == 0)
                        {
                            OnHpfChange(index, 0);
                        }
                        else if (value == 1)
                        {
                            OnHpfChange(index, 1);
                        }
                    }
                    else if (elements[0] == "48VOn")
                    {
                        if (value == 0)
                        {
                            On48vChange(index, 0);
                        }
                        else if (value == 1)
                        {
                            On48vChange(index, 1);
                        }
                    }
                }
            }
        }
        private void tioParseData(string data)
        {
            // Any received line counts as an answer to the keepalive, whatever it contains.
            stopNoAnswerTimer();

            // Parameter lines are checked first; each line triggers at most one branch, and
            // unrecognised lines only cancel the no-answer timer.
            if (data.Contains("OK set IO:Current") | data.Contains("OKm set IO:Current") | data.Contains("OK get IO:Current") | data.Contains("NOTIFY set IO:Current"))
            {
                tioParseParameter(data);
            }
            else if (data.Contains("OK devstatus runmode") | data.Contains("NOTIFY devstatus runmode"))
            {
                tioParseRunMode(data);
            }

            else if (data.Contains("OK scpmode valuetype raw"))
            {
                // An acknowledgement of raw value type also leads on to requesting keepalive mode.
                tioSetKeepAlive();
            }
            else if (data.Contains("OK scpmode keepalive"))
            {
                // The keepalive acknowledgement is the point where the link counts as connected.
                tioSetConnected();
                tioGetInfo();
            }

            else if (data.Contains("OK devinfo protocolver"))
            {
                tioParseProtocolVersion(data);
            }
            else if (data.Contains("OK devinfo paramsetver"))
            {
                tioParseParamsetVersion(data);
            }
            else if (data.Contains("OK devinfo deviceid"))
            {
                tioParseDeviceID(data);
                // The device ID reply starts the full channel poll.
                tioPollStatus();
            }
        }

        // Public Functions

        public void initialize(ushort numberOfChannels)
        {
            // Call this before connecting; the count bounds tioPollStatus.
            this.numberOfChannels = numberOfChannels;
        }
        public void doConnect()
        {
            connecting = true;
            tioDoConnect();
        }
        public void doDisconnect()
        {
            connecting = false;
            tioDoDisconnect();
        }
        public void setGain(ushort index, short value)
        {
            tioSetGain(index, value);
        }
        public void setHpf(ushort index, ushort value)
        {
            tioSetHpf(index, value);
        }
        public void set48V(ushort index, ushort value)
        {
            tioSet48V(index, value);
        }
        /// <summary>
        /// Expects one device reply per call, since Contains matches anywhere in the string and
        /// only the first matching branch runs.
        /// </summary>
        public void parseData(string data)
        {
            tioParseData(data);
        }

    } // End of Class
} // End of Namespace
