// Stand-in for the Moxa ioLogik digital output module (a device): a minimal Modbus/TCP server holding coil states
// (the digital outputs), answering function 01 (read coils) and 05 (write single coil), and exception replies otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IoLogik
{
    public class ModbusServer : IDisposable
    {
        public const int CoilCount = 16;

        const byte IllegalFunction = 0x01;
        const byte IllegalDataAddress = 0x02;
        const byte IllegalDataValue = 0x03;

        readonly List<TcpClient> m_clients = new List<TcpClient>();
        TcpListener m_listener;
        Thread m_acceptThread;

        public ModbusServer()
        {
            Coils = new bool[CoilCount];
        }

        /// <summary>
        /// The coil (digital output) states; lock on the array when changing several at once.
        /// </summary>
        public bool[] Coils { get; private set; }

        public int Port { get; private set; }

        public bool Verbose { get; set; }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the given port (0 = a free port) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            if (m_listener != null)
                throw new InvalidOperationException("Already started.");

            // Binds only the loopback address, so unlike the real module, which serves clients
            // over the network, this stub can be reached only from the same machine.
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;

            m_acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "IoLogik accept" };
            m_acceptThread.Start();
            return Port;
        }

        public void Stop()
        {
            if (m_listener == null)
                return;

            m_listener.Stop();
            lock (m_clients)
            {
                m_listener = null;
                foreach (var client in m_clients)
                    client.Close();
                m_clients.Clear();
            }
            m_acceptThread.Join(2000);
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop()
        {
            var listener = m_listener;
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (m_clients)
                    {
                        if (m_listener != listener)     // stopped meanwhile
                        {
                            client.Close();
                            return;
                        }
                        m_clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "IoLogik client" }.Start();
                }
            }
            catch (Exception) { }   // stopped (SocketException, ObjectDisposedException or InvalidOperationException)
        }

        private void Serve(TcpClient client)
        {
            try
            {
                Log("Client connected: " + client.Client.RemoteEndPoint);
                var stream = client.GetStream();
                while (true)
                {
                    byte[] header = ReadExactly(stream, 7);
                    if (header == null)
                        break;
                    int length = (header[4] << 8) | header[5];
                    if (length < 2 || length > 254)
                        break;
                    byte[] pdu = ReadExactly(stream, length - 1);
                    if (pdu == null)
                        break;

                    byte[] replyPdu = Handle(pdu);
                    var reply = new byte[7 + replyPdu.Length];
                    Array.Copy(header, reply, 4);                       // transaction id, protocol id
                    reply[4] = (byte)((replyPdu.Length + 1) >> 8);
                    reply[5] = (byte)(replyPdu.Length + 1);
                    reply[6] = header[6];                               // unit id
                    Array.Copy(replyPdu, 0, reply, 7, replyPdu.Length);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception) { }   // connection closed or server stopped
            finally
            {
                lock (m_clients)
                    m_clients.Remove(client);
                client.Close();
                Log("Client disconnected.");
            }
        }

        private byte[] Handle(byte[] pdu)
        {
            byte function = pdu[0];
            // Any function code other than 01 and 05 gets an illegal-function reply here. That
            // includes codes the real module serves, such as 0x0F (write multiple coils), so a
            // client using them fails against this stub but not against the device.
            if ((function != 0x01 && function != 0x05) || pdu.Length != 5)
                return ExceptionReply(function, IllegalFunction);

            int address = (pdu[1] << 8) | pdu[2];
            int value = (pdu[3] << 8) | pdu[4];

            lock (Coils)
            {
                if (function == 0x01)
                {
                    if (value < 1 || value > 2000)
                        return ExceptionReply(function, IllegalDataValue);
                    if (address + value > Coils.Length)
                        return ExceptionReply(function, IllegalDataAddress);

                    var reply = new byte[2 + (value + 7) / 8];
                    reply[0] = function;
                    reply[1] = (byte)(reply.Length - 2);
                    for (int i = 0; i < value; i++)
                        if (Coils[address + i])
                            reply[2 + i / 8] |= (byte)(1 << (i % 8));
                    Log(string.Format("Read coils {0}..{1}", address, address + value - 1));
                    return reply;
                }

                if (value != 0xFF00 && value != 0x0000)
                    return ExceptionReply(function, IllegalDataValue);
                if (address >= Coils.Length)
                    return ExceptionReply(function, IllegalDataAddress);

                Coils[address] = value == 0xFF00;
                Log(string.Format("Coil {0} = {1}", address, Coils[address] ? "on" : "off"));
                return pdu;     // the reply of write single coil echoes the request
            }
        }

        private static byte[] ExceptionReply(byte function, byte code)
        {
            return new byte[] { (byte)(function | 0x80), code };
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private void Log(string message)
        {
            if (Verbose)
                Console.WriteLine("{0:HH:mm:ss.fff} ioLogik: {1}", DateTime.Now, message);
        }
    }
}
