/*
 * Opens one connection to a local device server, starts a background thread that turns each text
 * line into a typed measurement event, and reports connection state through a second event. True
 * is raised on the caller's thread after a successful connect. False is raised either there, if
 * the connect fails, or on the reader thread once the stream ends or fails. Both events are
 * static, so every subscriber hears every connection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace EldaRio.Controller
{
    /// <summary>
    /// Client side of the device server's protocol. The server sends text, one message a line:
    /// MsgType;DeviceType;mac;ALeq;CLeq, for example Data;Sampler;00:00:00:00:00:00:01:02;72.5;95.1
    /// </summary>
    public class SE_TcpProtocol
    {
        public enum MsgType { Data, NoConnection };
        public enum DeviceType { Sampler, Display };

        public delegate void NewMeasurement(MsgType type, DeviceType device, string mac, float ALeq, float CLeq);
        public static event NewMeasurement OnNewMeasurement;

        public delegate void ConnectionCallback(bool isConnected);
        public static event ConnectionCallback OnConnectCallback;

        /// <summary>
        /// Connects to the device server on this machine, then reads its messages on a background
        /// thread until the server closes the connection.
        /// </summary>
        public static void Connect(int port)
        {
            TcpClient client = new TcpClient();
            try
            {
                // Blocks until the connection is made or refused.
                client.Connect("localhost", port);
            }
            catch (SocketException e)
            {
                Console.WriteLine("Tcp connect failed: " + e.Message);
                SetConnected(false);
                // No reader thread is started, so false is the only event a failed connect
                // produces.
                return;
            }
            SetConnected(true);

            Thread reader = new Thread(() => ReadMessages(client));
            // A background thread does not keep the process alive once the foreground threads end.
            reader.IsBackground = true;
            reader.Start();
        }

        private static void ReadMessages(TcpClient client)
        {
            try
            {
                // Disposing the reader also closes the network stream.
                using (StreamReader reader = new StreamReader(client.GetStream()))
                {
                    String line;
                    // ReadLine accepts both \n and \r\n endings and returns null when the server
                    // closes its side.
                    while ((line = reader.ReadLine()) != null)
                        ParseMessage(line);
                }
            }
            catch (IOException e)
            {
                Console.WriteLine("Tcp read failed: " + e.Message);
            }
            // Reached after either a normal end or a read error, so subscribers always get a final
            // false.
            client.Close();
            SetConnected(false);
        }

        private static void ParseMessage(String line)
        {
            String[] parts = line.Split(';');
            float ALeq = 0, CLeq = 0;
            // Field names must match enum names exactly, and levels are parsed with a dot as the
            // decimal mark whatever the machine's culture. For example, "Data;Sampler;…;loud;0"
            // fails on the fourth field and is skipped. The address field is passed on unchecked.
            if (parts.Length != 5 ||
                !Enum.IsDefined(typeof(MsgType), parts[0]) ||
                !Enum.IsDefined(typeof(DeviceType), parts[1]) ||
                !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out ALeq) ||
                !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out CLeq))
            {
                Console.WriteLine("Skipped message: " + line);
                return;
            }

            if (OnNewMeasurement != null)
                OnNewMeasurement((MsgType)Enum.Parse(typeof(MsgType), parts[0]),
                    (DeviceType)Enum.Parse(typeof(DeviceType), parts[1]), parts[2], ALeq, CLeq);
        }

        private static void SetConnected(bool isConnected)
        {
            Console.WriteLine("Tcp connected: " + isConnected);
            if (OnConnectCallback != null)
                OnConnectCallback(isConnected);
        }
    }
}
