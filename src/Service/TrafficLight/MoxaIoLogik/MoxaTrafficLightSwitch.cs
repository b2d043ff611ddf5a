/*
 * Switches and reads a traffic light's red and green lamps as coils of a Modbus/TCP module over
 * one lazily opened TCP connection. Every public call goes through ExecuteAsync. It serialises
 * callers, connects if needed, and turns any exception into an error text after dropping the
 * connection, so the next call reconnects. RequestAsync sends each request with a new transaction
 * id, then reads the 7-byte header and the rest of the reply, each read bounded by the reply
 * timeout.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GenLib.Utils;
using WeighbridgeModule.Config.TrafficLight;
using WeighbridgeModule.Model.TrafficLight;

namespace WeighbridgeModule.Service.TrafficLight.MoxaIoLogik
{
    /// <summary>
    /// Drives the lamps of a traffic light through the digital outputs (coils) of a Moxa ioLogik module over Modbus/TCP.
    /// </summary>
    public class MoxaTrafficLightSwitch : ITrafficLightSwitch
    {
        static readonly string LogSource = "MoxaTrafficLightSwitch";

        const byte UnitId = 1;
        const byte FunctionReadCoils = 0x01;
        const byte FunctionWriteSingleCoil = 0x05;
        static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
        static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3);

        readonly TrafficLightSettings m_settings;
        /// <summary>
        /// Lets one operation run at a time, so only one request at a time uses the stream and the
        /// transaction counter.
        /// </summary>
        readonly SemaphoreSlim m_lock = new SemaphoreSlim(1, 1);
        TcpClient m_client;
        NetworkStream m_stream;
        /// <summary>
        /// As a ushort it wraps from 65535 to 0; each reply must echo the current value.
        /// </summary>
        ushort m_transactionId;
        bool m_disposed;

        public MoxaTrafficLightSwitch(TrafficLightSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            m_settings = settings;
        }

        #region ITrafficLightSwitch

        public Task<string> TurnRedAsync()
        {
            return SwitchAsync(m_settings.RedLightChannel, m_settings.GreenLightChannel);
        }

        public Task<string> TurnGreenAsync()
        {
            return SwitchAsync(m_settings.GreenLightChannel, m_settings.RedLightChannel);
        }

        public async Task<TrafficLightStatusResult> GetCurrentStatusAsync()
        {
            // Both channels are read as one contiguous coil range. For example, red 0 and green 1
            // give first 0 and count 2; red 4 and green 1 give first 1 and count 4.
            int first = Math.Min(m_settings.RedLightChannel, m_settings.GreenLightChannel);
            int count = Math.Abs(m_settings.RedLightChannel - m_settings.GreenLightChannel) + 1;
            bool[] coils = null;

            string error = await ExecuteAsync(async () =>
            {
                byte[] reply = await RequestAsync(FunctionReadCoils, first, count).ConfigureAwait(false);
                // After the function code, the reply holds a byte count and then the coil bits,
                // packed eight per byte. Count 4 needs (4+7)/8 = 1 data byte.
                if (reply.Length < 2 || reply[1] != (count + 7) / 8 || reply.Length < 2 + reply[1])
                    throw new InvalidDataException("Invalid read coils reply.");

                coils = new bool[count];
                for (int i = 0; i < count; i++)
                    coils[i] = (reply[2 + i / 8] & (1 << (i % 8))) != 0;
            }).ConfigureAwait(false);

            if (error != null)
                return new TrafficLightStatusResult(TrafficLightStatus.Unknown, error);

            bool red = coils[m_settings.RedLightChannel - first];
            bool green = coils[m_settings.GreenLightChannel - first];
            var status = red && !green ? TrafficLightStatus.Red : (green && !red ? TrafficLightStatus.Green : TrafficLightStatus.Unknown);
            return new TrafficLightStatusResult(status, null);
        }

        public void Dispose()
        {
            // The flag is set first, so calls still waiting on the lock return the disposed error
            // instead of reconnecting.
            m_disposed = true;
            CloseConnection();
        }

        #endregion

        #region Modbus/TCP

        // Turns the lamp on first, then the other one off, so that the light is never dark in between.
        private Task<string> SwitchAsync(int onChannel, int offChannel)
        {
            return ExecuteAsync(async () =>
            {
                await WriteCoilAsync(onChannel, true).ConfigureAwait(false);
                await WriteCoilAsync(offChannel, false).ConfigureAwait(false);
            });
        }

        private async Task WriteCoilAsync(int address, bool on)
        {
            // Modbus write single coil uses 0xFF00 for on and 0x0000 for off.
            int value = on ? 0xFF00 : 0x0000;
            byte[] reply = await RequestAsync(FunctionWriteSingleCoil, address, value).ConfigureAwait(false);
            // A correct reply echoes the request: function code, address and value, five bytes in
            // all.
            if (reply.Length != 5 || ReadUInt16(reply, 1) != address || ReadUInt16(reply, 3) != value)
                throw new InvalidDataException(string.Format("Invalid write coil reply for channel {0}.", address));
        }

        // Runs the operation on an open connection (one at a time); returns an error text instead of throwing.
        private async Task<string> ExecuteAsync(Func<Task> operation)
        {
            await m_lock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (m_disposed)
                    return "The traffic light switch is disposed.";

                string error = await EnsureConnectedAsync().ConfigureAwait(false);
                if (error != null)
                    return error;

                await operation().ConfigureAwait(false);
                return null;
            }
            catch (Exception ex)
            {
                // The stream may be left partway through a reply, so it is dropped and the next
                // call connects afresh.
                CloseConnection();  // reconnect on the next call
                string error = string.Format("ioLogik {0}:{1}: {2}", m_settings.Host, m_settings.Port, ex.Message);
                Logger.Error(LogSource, error);
                return error;
            }
            finally
            {
                m_lock.Release();
            }
        }

        private async Task<string> EnsureConnectedAsync()
        {
            // Connected reflects the last socket operation, so a link that dropped silently is
            // found only when a request fails and ExecuteAsync closes it.
            if (m_client != null && m_client.Connected)
                return null;

            CloseConnection();
            Logger.Info(LogSource, string.Format("Connecting to ioLogik {0}:{1}...", m_settings.Host, m_settings.Port));

            var client = new TcpClient { NoDelay = true };
            try
            {
                var connect = client.ConnectAsync(m_settings.Host, m_settings.Port);
                // The connect races a 3 s delay; on timeout the catch below closes the client and
                // reports the error.
                if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout)).ConfigureAwait(false) != connect)
                    throw new TimeoutException(string.Format("no answer within {0} s", ConnectTimeout.TotalSeconds));
                await connect.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                client.Close();
                string error = string.Format("Failed to connect to ioLogik {0}:{1}: {2}", m_settings.Host, m_settings.Port, ex.Message);
                Logger.Error(LogSource, error);
                return error;
            }

            m_client = client;
            m_stream = client.GetStream();
            return null;
        }

        // Sends a request (function code + two 16-bit words) and returns the reply PDU (function code first).
        private async Task<byte[]> RequestAsync(byte function, int word1, int word2)
        {
            ushort transactionId = ++m_transactionId;
            // This is the MBAP header: transaction id, protocol id 0, length 6 (the unit id plus
            // the 5-byte request), and the unit id. The function code and two big-endian words
            // follow; for example, address 1 becomes 0x00, 0x01.
            byte[] request = { (byte)(transactionId >> 8), (byte)transactionId, 0, 0, 0, 6, UnitId,
                function, (byte)(word1 >> 8), (byte)word1, (byte)(word2 >> 8), (byte)word2 };
            await m_stream.WriteAsync(request, 0, request.Length).ConfigureAwait(false);

            byte[] header = await ReadExactlyAsync(7).ConfigureAwait(false);
            // The header's length counts the unit id and the reply, so length - 1 bytes follow.
            // The range 2..254 keeps at least a function code and at most 253 bytes after the unit
            // id.
            int length = ReadUInt16(header, 4);
            if (ReadUInt16(header, 0) != transactionId || ReadUInt16(header, 2) != 0 || length < 2 || length > 254)
                throw new InvalidDataException("Invalid Modbus reply header.");

            byte[] pdu = await ReadExactlyAsync(length - 1).ConfigureAwait(false);
            // An exception reply carries the function code with bit 0x80 set, followed by the
            // exception code.
            if (pdu[0] == (function | 0x80))
                throw new InvalidDataException(ExceptionText(function, pdu.Length > 1 ? pdu[1] : 0));
            if (pdu[0] != function)
                throw new InvalidDataException(string.Format("Unexpected Modbus function {0:X2} in reply to {1:X2}.", pdu[0], function));
            return pdu;
        }

        private async Task<byte[]> ReadExactlyAsync(int count)
        {
            var buffer = new byte[count];
            // The stream is captured, so the timeout callback closes the stream being read even if
            // the field changes.
            var stream = m_stream;
            // The read gets no cancellation token, so when the 3 s timer fires the stream is
            // closed, which makes the pending read fail or end.
            using (var timeout = new CancellationTokenSource(ReplyTimeout))
            using (timeout.Token.Register(() => stream.Close()))
            {
                for (int read = 0; read < count;)
                {
                    int n;
                    try
                    {
                        n = await stream.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                    }
                    catch (Exception) when (timeout.IsCancellationRequested)
                    {
                        // A read that fails after the timer fired is reported as a timeout rather
                        // than as the closed-stream error.
                        throw new TimeoutException("no reply from the module");
                    }
                    // Zero bytes means the stream ended, either because the timeout closed it or
                    // because the module closed the connection.
                    if (n == 0)
                        throw new IOException(timeout.IsCancellationRequested ? "no reply from the module" : "connection closed by the module");
                    read += n;
                }
            }
            return buffer;
        }

        private static string ExceptionText(byte function, int code)
        {
            // The index is the Modbus exception code. Code 0 has no name, and codes above 4 print
            // only the number; code 2 gives "Modbus exception 2 (illegal data address) for
            // function 05."
            string[] names = { null, "illegal function", "illegal data address", "illegal data value", "device failure" };
            return string.Format("Modbus exception {0}{1} for function {2:X2}.", code,
                code > 0 && code < names.Length ? " (" + names[code] + ")" : "", function);
        }

        private static int ReadUInt16(byte[] data, int offset)
        {
            // Modbus sends words big-endian, so bytes 0x01, 0xF4 give 500.
            return (data[offset] << 8) | data[offset + 1];
        }

        private void CloseConnection()
        {
            if (m_stream != null)
                m_stream.Dispose();
            if (m_client != null)
                m_client.Close();
            m_stream = null;
            m_client = null;
        }

        #endregion
    }
}
