/*
 * Plays the part of the update server against the static Server client over loopback TCP. Frames
 * carry a 16-byte header. The client's ID frame is checked on each new link, and OK, UPDATE,
 * broken and bad-header frames are then sent back. Callback results go into blocking queues, and
 * Take waits up to Wait for each one, so a missing callback fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Valnotor.Tests
{
    public class ServerTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Header layout: two mark bytes; version 1 in byte 3; type 1 in byte 5; the body length
        /// big-endian in bytes 6 to 9; the remaining bytes zero. Unlike the client's ID frame,
        /// these bodies have no trailing zero byte. A 28-byte body gives 0,0,0,28 in bytes 6 to 9.
        /// </summary>
        private static byte[] Frame(string json, string mark = "BN")
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            var frame = new byte[16 + body.Length];
            frame[0] = (byte)mark[0];
            frame[1] = (byte)mark[1];
            frame[3] = 1; // version
            frame[5] = 1; // type
            byte[] length = BitConverter.GetBytes(body.Length);
            // BitConverter gives host byte order, so on a little-endian host the reversal makes it
            // big-endian, as Accepted reads it.
            Array.Reverse(length);
            Buffer.BlockCopy(length, 0, frame, 6, 4);
            Buffer.BlockCopy(body, 0, frame, 16, body.Length);
            return frame;
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked, so the loop repeats until count bytes have
            // arrived. A zero return means the peer closed, and the test fails there rather than
            // looping.
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                Assert.True(n > 0, "the link closed early");
                read += n;
            }
            return buffer;
        }

        // Reads the ID frame that opens each link: BN header, version 1, type 1, body length = JSON
        // + its zero byte.
        private static NetworkStream Accepted(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            // If the client sends nothing, reads throw after 10 s instead of blocking forever.
            stream.ReadTimeout = (int)Wait.TotalMilliseconds;
            byte[] header = ReadExactly(stream, 16);
            Assert.Equal("BN", Encoding.ASCII.GetString(header, 0, 2));
            Assert.Equal(new byte[] { 0, 1, 0, 1 }, new[] { header[2], header[3], header[4], header[5] });
            // Big-endian decode of bytes 6 to 9.
            int bodyLength = header[6] << 24 | header[7] << 16 | header[8] << 8 | header[9];
            byte[] body = ReadExactly(stream, bodyLength);
            Assert.Equal(0, body[bodyLength - 1]);
            // The zero terminator is left out before parsing. The serial and version must match
            // the arguments given to ConnectStart.
            JObject id = JObject.Parse(Encoding.UTF8.GetString(body, 0, bodyLength - 1));
            Assert.Equal("ID", (string)id["code"]);
            Assert.Equal("BN-SERIAL", (string)id["data"]["serial"]);
            Assert.Equal("3.10", (string)id["data"]["ver"]);
            return stream;
        }

        private static T Take<T>(BlockingCollection<T> queue)
        {
            // A false result from TryTake means nothing arrived within Wait.
            Assert.True(queue.TryTake(out T item, Wait), "no callback came");
            return item;
        }

        // Server's state is static and starts once a process, so the whole exchange is one test.
        [Fact]
        public void UpdateCheckExchange()
        {
            Trace.init();
            var connected = new BlockingCollection<bool>();
            var updates = new BlockingCollection<string>();
            ServerConnectedCallback onConnected = (isConnected, error) => connected.Add(isConnected);
            // The update callback's four values are joined with "|", and null strings add nothing,
            // so "False|||" means no update and no version, URL or notice.
            ServerUpdateCallback onUpdate = (update, newVer, url, notice) => updates.Add(update + "|" + newVer + "|" + url + "|" + notice);

            // An unparseable host is refused before the client starts, so the next call can still
            // return OK.
            Assert.Equal(ServerResult.Invalid_IP, Server.ConnectStart("not a host!", 1, "3.10", "S", onConnected, onUpdate));

            byte[] ok = Frame("{\"code\":\"ID\",\"result\":\"OK\"}");
            // Port 0 lets the system choose a free port, which is read back from the listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.Equal(ServerResult.OK, Server.ConnectStart("127.0.0.1", port, "3.10", "BN-SERIAL", onConnected, onUpdate));
                // A second start while the first is running is refused.
                Assert.Equal(ServerResult.AlreadyStarted, Server.ConnectStart("127.0.0.1", port, "3.10", "BN-SERIAL", onConnected, onUpdate));

                // Blocks until the client connects; Accepted then checks its ID frame.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = Accepted(client);
                    Assert.True(Take(connected));

                    stream.Write(ok, 0, ok.Length);
                    Assert.Equal("False|||", Take(updates));

                    byte[] update = Frame("{\"code\":\"ID\",\"result\":\"UPDATE\",\"data\":{\"new_ver\":\"3.11\",\"URL\":\"http://127.0.0.1/d\",\"notice\":\"fixes\"}}");
                    stream.Write(update, 0, update.Length);
                    Assert.Equal("True|3.11|http://127.0.0.1/d|fixes", Take(updates));

                    // Malformed JSON and an update answer without data are thrown away; the link stays.
                    foreach (string json in new[] { "{\"code\":", "{\"code\":\"ID\",\"result\":\"UPDATE\"}" })
                    {
                        byte[] broken = Frame(json);
                        stream.Write(broken, 0, broken.Length);
                    }
                    // This OK coming through shows frames are still parsed after the two broken
                    // ones.
                    stream.Write(ok, 0, ok.Length);
                    Assert.Equal("False|||", Take(updates));

                    // A bad header closes the link.
                    byte[] bad = Frame("{}", "XX");
                    stream.Write(bad, 0, bad.Length);
                    Assert.False(Take(connected));
                }

                // The link drops in the middle of a frame; the next link starts on a fresh frame.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = Accepted(client);
                    Assert.True(Take(connected));
                    // A body of 100 spaces makes a 116-byte frame. Only 21 bytes are sent, the
                    // header and 5 body bytes, before disposing the client closes the link.
                    byte[] partial = Frame(new string(' ', 100));
                    stream.Write(partial, 0, 21);
                }
                Assert.False(Take(connected));
                // The client connects again on its own, and its ID frame and an OK parse normally,
                // so none of the half-read frame is carried over.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = Accepted(client);
                    Assert.True(Take(connected));
                    stream.Write(ok, 0, ok.Length);
                    Assert.Equal("False|||", Take(updates));
                }
            }
            finally
            {
                // Stops the static client so it doesn't keep reconnecting after this test; the
                // listener is stopped after it.
                Server.ConnectStop();
                listener.Stop();
            }
        }
    }
}
