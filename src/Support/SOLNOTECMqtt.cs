/*
 * Speaks MQTT 3.1.1 over a byte transport: the owner calls LinkTransport, then reports
 * transportOpened, transportReceived and transportClosed, and this class answers through the send
 * and close delegates it was given. transportOpened sends CONNECT. A CONNACK with code 0 sets
 * ready, starts the keep-alive ping and raises onReady; any other code records the reason, raises
 * onRefused and closes. Incoming bytes are buffered and cut into whole packets under sync, but
 * packets are handled outside the lock, so the callbacks can send without holding it. Only CONNACK
 * and PUBLISH are acted on.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SOLNOTEC.Support
{
    // An MQTT 3.1.1 client over a transport that LinkTransport hands it: a send and a close. The transport
    // reports its opening, its bytes as they come, split or joined, and its closing.
    public class SOLNOTECMqtt : IDisposable
    {
        /// <summary>
        /// Indexed by the CONNACK return code, 0 to 5; any other code gets a generic text.
        /// </summary>
        static readonly string[] refusals =
        {
            "Connection Accepted",
            "Connection Refused, unacceptable protocol version",
            "Connection Refused, identifier rejected",
            "Connection Refused, Server unavailable",
            "Connection Refused, bad user name or password",
            "Connection Refused, not authorized"
        };

        public string clientId = string.Empty;
        public string username = string.Empty;
        public string password = string.Empty;
        /// <summary>
        /// In seconds: sent in CONNECT and used as the ping period, where 0 turns the ping off.
        /// </summary>
        public int keepAlive = 60;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, string> onMessage;
        public Action<string> onRefused;
        public Action<string> onClosed;
        readonly object sync = new object();
        readonly List<byte> received = new List<byte>();
        Action<byte[]> send;
        Action close;
        SOLNOTECTimer pingTimer;
        int packetId;
        string closeReason = string.Empty;
        /// <summary>
        /// volatile, so the ping on the timer thread and isReady see what handle and
        /// transportClosed write.
        /// </summary>
        volatile bool ready;
        bool disposed;

        public bool isReady { get { return ready; } }

        public void LinkTransport(Action<byte[]> send, Action close)
        {
            this.send = send;
            this.close = close;
        }

        // Sends CONNECT with a clean session.
        public void transportOpened()
        {
            // Drops bytes left over from an earlier connection, so the new stream starts at a
            // packet boundary.
            lock (sync) { received.Clear(); }
            List<byte> body = new List<byte>();
            addString(body, "MQTT");
            // Protocol level 4; the flags byte sets clean session (0x02), and sets the user name
            // (0x80) and password (0x40) flags only when each is non-empty.
            body.Add(4);
            body.Add((byte)(0x02 | (username.Length > 0 ? 0x80 : 0) | (password.Length > 0 ? 0x40 : 0)));
            // Keep-alive goes out big-endian in two bytes: 60 gives 0x00 and 0x3C.
            body.Add((byte)(keepAlive >> 8));
            body.Add((byte)keepAlive);
            addString(body, clientId);
            if (username.Length > 0) addString(body, username);
            if (password.Length > 0) addString(body, password);
            // 0x10 is the CONNECT type; transmit puts the length in front of the body.
            transmit(0x10, body);
        }

        public void transportReceived(byte[] data)
        {
            List<Tuple<int, byte[]>> packets = new List<Tuple<int, byte[]>>();
            lock (sync)
            {
                received.AddRange(data);
                // Loops for as long as the buffer holds a whole packet, so one call can yield
                // several packets, and a partial one waits for the next call.
                while (true)
                {
                    // The remaining length takes one to four bytes, seven bits each, lowest first.
                    int length = 0, used = 1, shift = 0;
                    bool whole = false;
                    // Reads from index 1, after the type byte. For example, bytes 0x30, 0xC1, 0x02
                    // give 0x41 + (2 << 7) = 321, with used = 3.
                    while (used < received.Count && used <= 4)
                    {
                        byte b = received[used++];
                        length |= (b & 0x7F) << shift;
                        shift += 7;
                        if ((b & 0x80) == 0) { whole = true; break; }
                    }
                    // Stops when the length bytes are incomplete or the body has not all arrived;
                    // those bytes stay in the buffer.
                    if (!whole || received.Count < used + length) break;
                    // Keeps the whole first byte, type and flags together, alongside the body
                    // alone.
                    packets.Add(Tuple.Create((int)received[0], received.GetRange(used, length).ToArray()));
                    received.RemoveRange(0, used + length);
                }
            }
            foreach (Tuple<int, byte[]> packet in packets)
            {
                // A packet that throws is reported, and the packets after it are still handled.
                try { handle(packet.Item1, packet.Item2); }
                catch (Exception e) { onException?.Invoke("[MQTT] packet " + (packet.Item1 >> 4), e); }
            }
        }

        void handle(int header, byte[] body)
        {
            switch (header >> 4)
            {
                case 2: // CONNACK
                    // body[0] carries the session-present flag and body[1] the return code.
                    int code = body[1];
                    if (code == 0)
                    {
                        ready = true;
                        lock (sync)
                        {
                            pingTimer?.Dispose();
                            // Repeats every keepAlive seconds from now; the old timer is disposed
                            // first, so a second CONNACK does not leave two timers running.
                            if (keepAlive > 0) pingTimer = new SOLNOTECTimer(ping, keepAlive, true, false);
                        }
                        onConsole?.Invoke("[MQTT] ready as " + clientId);
                        onReady?.Invoke();
                        return;
                    }
                    // Code 4 gives the bad user name or password text; code 9 gives "Connection
                    // Refused, return code 9".
                    string why = code < refusals.Length ? refusals[code] : "Connection Refused, return code " + code;
                    // Saved so that transportClosed reports the refusal rather than "connection
                    // lost".
                    lock (sync) { closeReason = why; }
                    onConsole?.Invoke("[MQTT] " + why);
                    onRefused?.Invoke(why);
                    close?.Invoke();
                    return;
                case 3: // PUBLISH
                    // QoS sits in bits 1 and 2 of the first byte; the topic has a two-byte
                    // big-endian length prefix.
                    int qos = (header >> 1) & 3;
                    int topicLength = (body[0] << 8) | body[1];
                    string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                    // A two-byte packet id follows the topic only when QoS is above 0, so the
                    // payload starts after it.
                    int start = 2 + topicLength + (qos > 0 ? 2 : 0);
                    // QoS 1 is answered with PUBACK (0x40), which carries the same packet id.
                    if (qos == 1) transmit(0x40, new List<byte> { body[2 + topicLength], body[3 + topicLength] });
                    onMessage?.Invoke(topic, Encoding.UTF8.GetString(body, start, body.Length - start));
                    return;
            }
        }

        public void Subscribe(string topic, int qos)
        {
            List<byte> body = new List<byte>();
            // Ids run from 1 to 65535 and wrap back to 1, never reaching 0: 65535 % 65535 + 1 = 1.
            lock (sync) { packetId = packetId % 0xFFFF + 1; body.Add((byte)(packetId >> 8)); body.Add((byte)packetId); }
            addString(body, topic);
            body.Add((byte)qos);
            onConsole?.Invoke("[MQTT] subscribe " + topic);
            // 0x82 is SUBSCRIBE with the flag bits the protocol requires; the SUBACK that answers
            // it is not acted on.
            transmit(0x82, body);
        }

        public void transportClosed()
        {
            string why;
            lock (sync)
            {
                ready = false;
                pingTimer?.Dispose();
                pingTimer = null;
                // A saved reason, from a refusal or from Dispose, is reported once and then
                // cleared.
                why = closeReason.Length > 0 ? closeReason : "connection lost";
                closeReason = string.Empty;
            }
            onConsole?.Invoke("[MQTT] closed: " + why);
            onClosed?.Invoke(why);
        }

        /// <summary>
        /// An empty PINGREQ (0xC0), sent only while ready.
        /// </summary>
        void ping() { if (ready) transmit(0xC0, new List<byte>()); }

        static void addString(List<byte> body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            // Two big-endian length bytes, then the UTF-8 bytes; null goes out as an empty string.
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }

        void transmit(int header, List<byte> body)
        {
            List<byte> packet = new List<byte> { (byte)header };
            int length = body.Count;
            // Seven bits per byte, lowest first, with 0x80 on every byte but the last: 321 gives
            // 0xC1, 0x02, and 0 still gives one byte.
            do
            {
                byte b = (byte)(length & 0x7F);
                length >>= 7;
                packet.Add(length > 0 ? (byte)(b | 0x80) : b);
            } while (length > 0);
            packet.AddRange(body);
            send?.Invoke(packet.ToArray());
        }

        // Sends DISCONNECT when linked, then closes the transport.
        public void Dispose()
        {
            lock (sync)
            {
                // A second Dispose does nothing.
                if (disposed) return;
                disposed = true;
                pingTimer?.Dispose();
                pingTimer = null;
                closeReason = "disposed";
            }
            // DISCONNECT (0xE0) goes out only if a session was ready; closeReason "disposed" then
            // names the close that follows.
            if (ready) transmit(0xE0, new List<byte>());
            ready = false;
            close?.Invoke();
        }
    }
}
