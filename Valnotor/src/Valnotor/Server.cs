/*
 * Keeps one TCP link to a server on background threads, reconnecting after failures and reporting
 * link state and update offers through callbacks. ConnectStart checks the host, stores the
 * settings in static fields and starts a loop thread. That thread connects, starts a receive
 * thread, waits until it has reset its receive state, sends an ID frame with version and serial,
 * and then signals the connection. The receive thread rebuilds frames of a 16-byte big-endian
 * header plus a JSON body and passes each reply to process_pdu, which calls the update callback.
 * Closing the link clears server_connected, so the receive thread exits and the loop thread
 * reconnects; ConnectStop only raises a flag that both threads poll.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valnotor
{
    /// <summary>
    /// Returned by ConnectStart; Invalid_IP means the host parsed neither as an IP address nor as a
    /// host name.
    /// </summary>
    enum ServerResult { OK, AlreadyStarted, Invalid_IP }

    /// <summary>
    /// Called with (true, 0) after the ID frame is sent, and with (false, code) when a link is
    /// closed, where code is the socket error code or 0; it runs on a background thread.
    /// </summary>
    delegate void ServerConnectedCallback(bool connected, int error_code);

    /// <summary>
    /// Called with update true and the version, URL and notice when the ID reply's result is not
    /// "OK", and with false and empty strings when it is.
    /// </summary>
    delegate void ServerUpdateCallback(bool update, string new_ver, string url, string notice);

    class Server
    {
        /// <summary>
        /// Milliseconds; used both as the stream read timeout and as the pause between passes of
        /// the loop thread.
        /// </summary>
        const int READ_TIMEOUT = 100;

        /// <summary>
        /// An outgoing frame is built here in full: 16 header bytes, the JSON and one trailing zero
        /// byte.
        /// </summary>
        const int TX_PDU_BUFSIZE = 2048;
        const int RECONNECT_TIMEOUT = 30 * 1000;
        static bool thread_started = false;
        /// <summary>
        /// Starts true and is cleared by ConnectStart; both threads poll it to know when to stop.
        /// </summary>
        static bool thread_stop_flag = true;
        static string server_host;
        static int server_port;
        
        static ServerConnectedCallback connected_callback;
        static ServerUpdateCallback update_callback;

        static Thread thread;

        /// <summary>
        /// Shared by both threads: the loop thread sets it after connecting, and
        /// invoke_disconnected_handler clears it.
        /// </summary>
        static bool server_connected;
        static TcpClient client;
        static NetworkStream stream;
        static byte[] tx_pdu_buffer = new byte[TX_PDU_BUFSIZE];

        /// <summary>
        /// Version and serial are kept so that an ID frame can be sent again on every reconnect.
        /// </summary>
        static string ver_saved;
        static string serial_saved;

        /// <summary>
        /// Per-slot millisecond timers, slots 0 to 19, all read from one Stopwatch that is started
        /// by the first Start call.
        /// </summary>
        class Elapsed
        {
            public static int SERVER_ALIVE_IDX = 0;
            static int CONFIG_MAX = 20;
            private static long[] values = new long[CONFIG_MAX];
            private static Stopwatch stopwatch = null;

            public static void Start(int idx)
            {
                if(stopwatch == null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }
                
                // The current reading becomes the slot's start mark.
                values[idx] = stopwatch.ElapsedMilliseconds;
            }

            /// <summary>
            /// Returns the time since the slot's last Start, or 0 if no Start has run yet; a slot
            /// that was never started has a mark of 0 and so reads the full time the stopwatch has
            /// been running.
            /// </summary>
            public static long ms(int idx)
            {
                if(stopwatch == null)
                {
                    return 0;
                }

                long current = stopwatch.ElapsedMilliseconds;
                return current - values[idx];
            }
        };

        /// <summary>
        /// Returns AlreadyStarted while thread_started is set. The host is accepted if it parses as
        /// an IP address or CheckHostName does not report Unknown. All settings are stored before
        /// the thread starts, so the thread sees them on its first pass.
        /// </summary>
        public static ServerResult ConnectStart(string host, int port, string ver, string serial,
            ServerConnectedCallback conn_cb, ServerUpdateCallback update_cb)
        {
            log_info("ConnectStart({0}, {1}, {2}, {3})", host, port, ver, serial);
            if (thread_started)
            {
                return ServerResult.AlreadyStarted;
            }

            bool ipValid = System.Net.IPAddress.TryParse(host, out _);
            bool nameValid = System.Uri.CheckHostName(host) != UriHostNameType.Unknown;
            if (ipValid == false && nameValid == false)
            {
                return ServerResult.Invalid_IP;
            }

            // Cleared before the thread starts; otherwise its first check would make it return at
            // once.
            thread_stop_flag = false;

            server_host = host;
            server_port = port;
            connected_callback = conn_cb;
            update_callback = update_cb;
            server_connected = false;
            ver_saved = ver;
            serial_saved = serial;

            // A background thread, so it does not keep the process alive on exit.
            thread = new Thread(server_thread);
            thread.IsBackground = true;
            thread.Start();
            thread_started = true;
            return ServerResult.OK;
        }

        /// <summary>
        /// Only raises the flag. The receive thread closes the link at its next check, about one
        /// read timeout later. The loop thread returns at its next pass, which may come only after
        /// its 30-second wait.
        /// </summary>
        public static void ConnectStop()
        {
            log_info("ConnectStop()");
            thread_stop_flag = true;
        }

        /// <summary>
        /// Each pass either tries to connect or, when connected, polls the alive timer, and then
        /// sleeps 100 ms.
        /// </summary>
        static void server_thread()
        {
            while (true)
            {
                if (thread_stop_flag)
                {
                    return;
                }

                if (!server_connected)
                {
                    try
                    {
                        log_info("connecting {0}:{1} ... ", server_host, server_port);
                        // The constructor resolves the host and connects before it returns; any
                        // failure goes to the catch blocks below.
                        client = new TcpClient(server_host, server_port);
                        stream = client.GetStream();
                        // Reads then throw IOException after 100 ms without data, which gives the
                        // receive thread a chance to check its exit flags.
                        stream.ReadTimeout = READ_TIMEOUT;
                        log_info("connected");
                        server_connected = true;
                        // Reset before the start, so the wait below can only end through this
                        // receive thread.
                        rx_thread_started = false;
                        rx_thread_start();
                        // The wait ensures the receive thread has cleared its old frame state
                        // before the ID frame is sent, so the reply is not mixed with leftover
                        // bytes.
                        while(!rx_thread_started)
                        {
                            Thread.Sleep(10);
                        }
                        send_ID_pdu(ver_saved, serial_saved);
                        invoke_connected_handler();
                        // The alive timer counts from the moment of connection.
                        alive_reset();
                    }
                    catch (SocketException e)
                    {
                        string result;
                        // Error codes are mapped to log text. Two of the cases also call
                        // close_connection, which does nothing unless client still holds an
                        // object.
                        switch (e.ErrorCode)
                        {
                            case 10060: result = "connection timeout"; break;
                            case 10061: result = "connection refused"; break;
                            case 10056: result = "socket is already connected"; close_connection(e.ErrorCode); break;
                            case 10038: result = "socket operation on nonsocket"; close_connection(e.ErrorCode); break;
                            default: result = "failed : error code " + e.ErrorCode.ToString(); break;
                        }
                        log_error(result);
                        // server_connected is still false, so the next pass tries again after this
                        // 30-second wait.
                        Thread.Sleep(RECONNECT_TIMEOUT);
                    }
                    catch(Exception ex)
                    {
                        log_error("Connnect() Failed ("+ex.Message+")");
                        Thread.Sleep(RECONNECT_TIMEOUT);
                    }
                }
                else
                {
                    alive_poll();
                }
                Thread.Sleep(READ_TIMEOUT);
            }
        }

        /// <summary>
        /// Called from both threads. It closes and clears the stream and the client, then reports
        /// the disconnect. With client null it does nothing, so a second call reports no second
        /// disconnect.
        /// </summary>
        private static void close_connection(int error_code)
        {
            if(client != null)
            {
                log_info("Connection Closed");
                stream.Close();
                client.Close();
                stream = null;
                client = null;
                invoke_disconnected_handler(error_code);
            }
        }

        static void invoke_connected_handler()
        {
            ServerConnectedCallback handler = connected_callback;
            handler(true, 0);
        }
        static void invoke_disconnected_handler(int error_code)
        {
            // The flag is cleared before the callback, so the receive thread exits and the loop
            // thread reconnects even if the callback is slow.
            server_connected = false;
            log_info("disconnected");
            ServerConnectedCallback handler = connected_callback;
            handler(false, error_code);
        }

        /// <summary>
        /// Sends {"code":"ID","data":{"serial":…,"ver":…}} as one frame, written synchronously on
        /// the loop thread.
        /// </summary>
        static void send_ID_pdu(string ver, string serial)
        {
            JObject data = JObject.FromObject(new { serial, ver });
            int count = build_pdu(tx_pdu_buffer, "ID", data);
            stream.Write(tx_pdu_buffer, 0, count);
        }

        static void alive_reset()
        {
            Elapsed.Start(Elapsed.SERVER_ALIVE_IDX);
        }

        /// <summary>
        /// Does nothing until 5,000 ms have passed since the last reset, then restarts the timer.
        /// </summary>
        static void alive_poll()
        {
            if (Elapsed.ms(Elapsed.SERVER_ALIVE_IDX) < 5*1000)
            {
                return;
            }
            try
            {
                alive_reset();
            }
            catch (System.IO.IOException)
            {
                log_error("Socket Write Failed (alive)");
                close_connection(0);
            }
        }

        /// <summary>
        /// A background thread, so an open link does not keep the process alive.
        /// </summary>
        static void rx_thread_start()
        {

            log_info("creating rx_thread");

            Thread tcp_rx_thread = new Thread(rx_thread);
            tcp_rx_thread.IsBackground = true;
            tcp_rx_thread.Start();
        }

        /// <summary>
        /// The header check limits a body to 1024 - 16 = 1008 bytes, so one whole frame always fits
        /// in rx_buffer.
        /// </summary>
        static int RX_BUFSIZE = 1024;
        static int PDU_HEADER_LEN = 16;
        
        static byte[] rx_buffer = new byte[RX_BUFSIZE];
        /// <summary>
        /// The first rx_total_len bytes of rx_buffer are valid; rx_header_received tells whether
        /// rx_type, rx_body_len and rx_pdu_len describe the frame being built.
        /// </summary>
        static int rx_total_len = 0;
        static bool rx_header_received = false;

        /// <summary>
        /// Handshake flag: set here by the receive thread and polled by the loop thread before it
        /// sends the ID frame.
        /// </summary>
        static bool rx_thread_started = false;
        /// <summary>
        /// from is the write offset and size the free space left in rx_buffer; each read appends at
        /// from, and processing moves both as frames are used up.
        /// </summary>
        static void rx_thread()
        {
            int from = 0;
            int size = RX_BUFSIZE;
            // A frame left partial by an earlier connection is thrown away.
            rx_total_len = 0;
            rx_header_received = false;
            rx_thread_started = true;
            while (true)
            {
                try
                {
                    // Ends when another path has closed the link or a stop has been requested.
                    if (!server_connected || thread_stop_flag)
                    {
                        log_info("terminating rx_thread");
                        // A stop while connected closes the link here, where no read is running.
                        if (thread_stop_flag)
                        {
                            close_connection(0);
                        }
                        break;
                    }
                    // With ReadTimeout set, Read throws IOException after 100 ms without data. The
                    // catch swallows this timeout, so the loop rechecks the exit conditions.
                    int len = stream.Read(rx_buffer, from, size);
                    // A read of 0 bytes means the peer closed the connection.
                    if (len == 0)
                    {
                        log_info("stream.Read() returns 0");
                        close_connection(0);
                        break;
                    }

                    // False means a bad header; closing the link makes the reconnect start from an
                    // empty buffer.
                    if (!rx_thread_process_received(len, ref from, ref size))
                    {
                        close_connection(0);
                        break;
                    }
                }
                catch (System.IO.IOException e)
                {
                    // A timeout reports TimedOut, or WouldBlock on some runtimes. Any other error
                    // means the link is lost, so it is closed and the main loop reconnects.
                    SocketError error = (e.InnerException as SocketException)?.SocketErrorCode ?? SocketError.SocketError;
                    if (error != SocketError.TimedOut && error != SocketError.WouldBlock)
                    {
                        log_error("stream.Read() failed ({0})", e.Message);
                        close_connection(0);
                        break;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // The stream was closed by the other thread; the loop goes on and the flag
                    // check at the top ends it once server_connected is cleared.
                    log_info("TcpRxThread Read failed - it will be closed shortly");
                }
            }
        }

        /// <summary>
        /// The header of the frame being built, kept from one read to the next.
        /// </summary>
        static int rx_type;
        static int rx_body_len;
        static int rx_pdu_len;
        /// <summary>
        /// Adds the new bytes to the counts, then takes out every complete frame. Example: the
        /// header says the body is 20 bytes, so the frame is 36 bytes. Reads of 10 and then 30
        /// bytes give 40 in total; one frame is processed and the 4 bytes left are moved to the
        /// front, with from = 4 and size = 1020. Returns false only for a bad header.
        /// </summary>
        static bool rx_thread_process_received(int len, ref int buf_from, ref int buf_size)
        {
            rx_total_len += len;
            buf_from += len;
            buf_size -= len;

            while (true)
            {
                // Full header can't be received. come back later
                if (rx_total_len < PDU_HEADER_LEN)
                {
                    return true;
                }

                // Get body length from header
                if (!rx_header_received)
                {
                    // The header is parsed only once per frame, not on every read.
                    if (!pdu_extract_common_header(rx_buffer, out rx_type, out rx_body_len))
                    {
                        log_info("RX) invalid pdu received - closing connection");
                        return false;
                    }
                    rx_pdu_len = PDU_HEADER_LEN + rx_body_len;
                    rx_header_received = true;
                }

                // Full body can't be received. come back later
                if (rx_total_len < rx_pdu_len)
                {
                    return true;
                }

                // process received pdu
                process_pdu(rx_type, rx_buffer, rx_body_len);

                // Move unprocessed remains to head of buffer
                int remain = rx_total_len - rx_pdu_len;
                // Leftover bytes belong to the next frame and may already hold part of its header.
                if (remain > 0)
                {
                    System.Buffer.BlockCopy(rx_buffer, rx_pdu_len, rx_buffer, 0, remain);
                }

                // Prepare for next rx
                rx_header_received = false;
                buf_from = remain;
                buf_size = RX_BUFSIZE - remain;
                rx_total_len = remain;
            }
        }

        /// <summary>
        /// Only type 1 with code "ID" is acted on. The body is decoded as UTF-8 straight after the
        /// 16-byte header. A body that is not the expected JSON is logged and thrown away.
        /// </summary>
        static void process_pdu(int type, byte[] buffer, int body_len)
        {
            string json = Encoding.UTF8.GetString(buffer, PDU_HEADER_LEN, body_len);
            log_info("received) {0}", json);
            switch (type)
            {
                case 1:
                    try
                    {
                        JObject obj = JObject.Parse(json);
                        string code = (string)obj["code"];
                        if (code == "ID")
                        {
                            string result = (string)obj["result"];
                            if(result == "OK")
                            {
                                update_callback(false, "", "", "");
                            }
                            else
                            {
                                // If the data object is missing, the indexing throws and the catch
                                // below logs the body.
                                string new_ver = (string)obj["data"]["new_ver"];
                                string url = (string)obj["data"]["URL"];
                                string notice = (string)obj["data"]["notice"];
                                update_callback(true, new_ver, url, notice);
                            }
                        }
                        else
                        {
                            log_error("unhandled code {0}", code);
                        }
                    }
                    catch (Exception e)
                    {
                        log_error("invalid body - throw away ({0})", e.Message);
                    }
                    break;

                default:
                    log_error("unhandled type {0} - throw away", type);
                    break;
            }
        }


        /// <summary>
        /// Header layout is the 2-byte mark, version 1, type 1, a 4-byte body length and three zero
        /// 2-byte fields, 16 bytes in all and big-endian. The length counts the JSON plus a
        /// trailing zero byte. Example: 50 bytes of JSON give a BodyLen of 51 and a return value of
        /// 16 + 51 = 67.
        /// </summary>
        static int build_pdu(byte[] buffer, string code, JObject data)
        {
            int idx = 0;

            // MARK
            pdulib_add1(buffer, ref idx, 'B');
            pdulib_add1(buffer, ref idx, 'N');

            // VER
            pdulib_add2(buffer, ref idx, 1);

            // TYPE
            pdulib_add2(buffer, ref idx, 1);

            // Build Body
            byte[] json_bytes = build_body(code, data);

            // BodyLen
            int json_len = json_bytes.Length;
            pdulib_add4(buffer, ref idx, json_len + 1);

            // ServerCode
            pdulib_add2(buffer, ref idx, 0);

            // Option
            pdulib_add2(buffer, ref idx, 0);

            // Reserved
            pdulib_add2(buffer, ref idx, 0);

            // JSON Body
            System.Buffer.BlockCopy(json_bytes, 0, buffer, idx, json_len);
            idx += json_len;
            buffer[idx] = 0;
            json_len += 1;

            return PDU_HEADER_LEN + json_len;
        }

        /// <summary>
        /// Sends just the code when data is null. JObject.ToString gives indented JSON, and that
        /// text is what goes on the wire.
        /// </summary>
        static byte[] build_body(string code, JObject data)
        {
            JObject obj;
            if(data == null)
            {
                obj = JObject.FromObject(new { code });
            }
            else
            {
                obj = JObject.FromObject(new { code, data });
            }
            return Encoding.UTF8.GetBytes(obj.ToString());
        }

        /// <summary>
        /// Checks the mark, version 1 and a body length from 0 to 1008. The type is not checked
        /// here; process_pdu deals with it. On failure both outputs are 0.
        /// </summary>
        static bool pdu_extract_common_header(byte[] buffer, out int type, out int body_len)
        {
            type = 0;
            body_len = 0;

            if (buffer[0] != 'B' || buffer[1] != 'N')
            {
                log_info("Invalid Mark {0}{1}", buffer[0], buffer[1]);
                return false;
            }

            int idx = 2;
            short ver;
            ver = pdulib_get2(buffer, ref idx);
            if (ver != 1)
            {
                log_info("unsupported ver {0}", ver);
                return false;
            }
            type = pdulib_get2(buffer, ref idx);
            body_len = pdulib_get4(buffer, ref idx);
            // A length with the high bit set reads as negative, and anything over 1008 would not
            // fit in rx_buffer with its header.
            if (body_len < 0 || body_len > RX_BUFSIZE - PDU_HEADER_LEN)
            {
                log_info("invalid body length {0}", body_len);
                body_len = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the low byte of the char is stored.
        /// </summary>
        static void pdulib_add1(byte[] buffer, ref int idx, char value)
        {
            buffer[idx] = (byte)value;
            idx++;
        }

        /// <summary>
        /// The bytes are put in network (big-endian) order, so 1 is written as 00 01.
        /// </summary>
        static void pdulib_add2(byte[] buffer, ref int idx, short value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            System.Buffer.BlockCopy(bytes, 0, buffer, idx, 2);
            idx += 2;
        }

        /// <summary>
        /// Big-endian as well: 51 is written as 00 00 00 33.
        /// </summary>
        static void pdulib_add4(byte[] buffer, ref int idx, int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            System.Buffer.BlockCopy(bytes, 0, buffer, idx, 4);
            idx += 4;
        }

        /// <summary>
        /// The reverse of pdulib_add2: the two bytes are read as big-endian and idx moves on by 2.
        /// </summary>
        static short pdulib_get2(byte[] buffer, ref int idx)
        {
            byte[] bytes = new byte[2];
            System.Buffer.BlockCopy(buffer, idx, bytes, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            short value = BitConverter.ToInt16(bytes, 0);
            idx += 2;
            return value;
        }

        /// <summary>
        /// The reverse of pdulib_add4: four big-endian bytes become an int and idx moves on by 4.
        /// </summary>
        static int pdulib_get4(byte[] buffer, ref int idx)
        {
            byte[] bytes = new byte[4];
            System.Buffer.BlockCopy(buffer, idx, bytes, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            int value = BitConverter.ToInt32(bytes, 0);
            idx += 4;
            return value;
        }

        /// <summary>
        /// Adds a "Server) " prefix; the message is used as a Serilog template, so {0} is filled
        /// from parameters by position.
        /// </summary>
        static void log_info(string msg, params object[] parameters)
        {
            Trace.log_info("Server) " + msg, parameters);
        }
        static void log_error(string msg, params object[] parameters)
        {
            Trace.log_error("Server) " + msg, parameters);
        }

        void trace(string str)
        {
            Trace.trace(str);
        }
    }
}
