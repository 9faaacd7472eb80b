// A stand-in for the Sedona controller that SedonaUpdater updates, not the controller's firmware:
// a Modbus TCP server on 127.0.0.1 that answers the program's requests from its own state (the
// files in its folder, its regfiles and the firmware version it was started with).
// Start: mono DeviceStub.exe PORT FOLDER VERSION, for example 5020 device-files 2.3
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStub
{
    public class Device
    {
        private readonly TcpListener listener;
        private readonly string folder;
        private readonly byte versionTimesTen;
        /// <summary>Regfile number to value, as written by command 0x01.</summary>
        public readonly Dictionary<byte, uint> Regfiles = new Dictionary<byte, uint>();
        /// <summary>One line for each command handled, as printed.</summary>
        public readonly List<string> Log = new List<string>();

        public Device(int port, string folder, double version)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
            versionTimesTen = (byte)Math.Round(version * 10);
            Directory.CreateDirectory(folder);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { } // stopped
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Print(string line)
        {
            lock (Log) Log.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>Answers one connection's frames until the client or a restart closes it.</summary>
        private void Serve(TcpClient client)
        {
            string fileName = null;
            MemoryStream file = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte[] header;
                while ((header = Read(stream, 6)) != null)
                {
                    byte[] body = Read(stream, (header[4] << 8) | header[5]);
                    if (body == null || body.Length < 2)
                        return;
                    byte function = body[1];
                    byte[] reply = null;
                    byte exception = 1; // illegal function, unless a command clears it
                    bool restart = false;
                    if (function == 3)
                    {
                        // The stub uses the count as sent, whereas the Modbus standard makes a
                        // server answer exception 3 for a count outside 1 to 125. Here a count of
                        // 200 makes reply[0] wrap to 144.
                        int count = (body[4] << 8) | body[5];
                        exception = 0;
                        reply = new byte[1 + 2 * count];
                        reply[0] = (byte)(2 * count);
                        if (((body[2] << 8) | body[3]) == 0 && count > 0)
                            reply[1] = versionTimesTen;
                        Print("read " + count + " registers");
                    }
                    else if (function == 0x64)
                    {
                        reply = new byte[] { 0 };
                        exception = 0;
                        switch (body[2])
                        {
                            case 0x02:
                                int end = Array.IndexOf(body, (byte)0, 4);
                                fileName = Encoding.ASCII.GetString(body, 4, (end < 0 ? body.Length : end) - 4);
                                file = new MemoryStream();
                                Print("open " + fileName + " mode " + body[3]);
                                break;
                            case 0x04:
                                if (file == null) { exception = 4; break; }
                                uint offset = BitConverter.ToUInt32(body, 3);
                                file.Position = offset;
                                file.Write(body, 8, body[7]);
                                Print("write " + fileName + " offset " + offset + " count " + body[7]);
                                break;
                            case 0x05:
                                if (file == null) { exception = 4; break; }
                                File.WriteAllBytes(Path.Combine(folder, fileName), file.ToArray());
                                Print("close " + fileName + ", " + file.Length + " bytes saved");
                                file = null;
                                break;
                            case 0x01:
                                uint value = BitConverter.ToUInt32(body, 4);
                                lock (Regfiles) Regfiles[body[3]] = value;
                                Print("regfile " + body[3] + " = " + value);
                                restart = body[3] == 0 && value == 1;
                                if (restart) Print("firmware reloaded, restarting");
                                break;
                            case 0x20:
                                lock (Regfiles) Regfiles.Clear();
                                Print("default settings");
                                break;
                            case 0x0C:
                                foreach (string path in Directory.GetFiles(folder))
                                    File.Delete(path);
                                Print("format");
                                break;
                            case 0x00:
                                Print("reset, restarting");
                                return;
                            default:
                                exception = 1;
                                break;
                        }
                    }
                    // An exception reply: illegal function, or server failure for a write or close
                    // with no file open.
                    if (exception != 0)
                    {
                        function |= 0x80;
                        reply = new byte[] { exception };
                        Print("exception " + exception);
                    }
                    byte[] frame = new byte[8 + reply.Length];
                    frame[0] = header[0];
                    frame[1] = header[1];
                    frame[5] = (byte)(2 + reply.Length);
                    frame[6] = body[0];
                    frame[7] = function;
                    reply.CopyTo(frame, 8);
                    stream.Write(frame, 0, frame.Length);
                    if (restart)
                        return;
                }
            }
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            for (int done = 0, n; done < count; done += n)
            {
                try { n = stream.Read(data, done, count - done); }
                catch (IOException) { return null; }
                if (n == 0)
                    return null;
            }
            return data;
        }

        public static void Main(string[] args)
        {
            Device device = new Device(int.Parse(args[0]), args[1], double.Parse(args[2], CultureInfo.InvariantCulture));
            device.Start();
            Console.WriteLine("Device stand-in listening on 127.0.0.1:" + device.Port + ", files in " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
