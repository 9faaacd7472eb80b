using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;

namespace SedonaUpdater
{
    /// <summary>
    /// Client for Modbus TCP with custom file commands. Each instance owns one IPv4 socket, and
    /// every request sends one frame and reads at most one reply.
    /// </summary>
    public class ModbusTCPMaster
    {
        private Socket tcpSocket;
        /// <summary>
        /// Every reply is read into this buffer in a single Receive, so a reply is taken to arrive
        /// whole in that one read.
        /// </summary>
        private byte[] tcpBuffer = new byte[2048];

        public ModbusTCPMaster()
        {
        }

        public ModbusTCPMaster(string ip, ushort port)
        {
            connect(ip, port);
        }

        /// <summary>Connect to a remote server.</summary>
        /// <param name="ip">IP address of server.</param>
        /// <param name="port">Port number of server.</param>
        public void connect(String ip, UInt16 port)
        {
            try
            {
                IPAddress parsedAddress;

                // A host name is resolved and its first IPv4 address is used, as the socket below
                // is IPv4 only.
                if (!IPAddress.TryParse(ip, out parsedAddress))
                {
                    IPHostEntry hostEntry = Dns.GetHostEntry(ip);
                    ip = Array.Find(hostEntry.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
                }

                tcpSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IAsyncResult result = tcpSocket.BeginConnect(IPAddress.Parse(ip), port, null, null);
                // Waits at most 3 s for the connect. On timeout it throws an ApplicationException,
                // and EndConnect a SocketException when the connect was refused; neither is an
                // IOException, so both pass the catch below to the caller.
                bool success = result.AsyncWaitHandle.WaitOne(3000, true);
                if (!success)
                {
                    tcpSocket.Close();
                    throw new ApplicationException("Could not Connect");
                }
                tcpSocket.EndConnect(result);
                // set socket send and receive timeouts to 1 second
                tcpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
                // A reply slower than 1 s makes Receive throw, and WriteData turns that into null.
                tcpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 1000);
                tcpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1); 
            }
            catch (IOException ex)
            {
                throw ex; //ip or port is incorrect
            }
        }
        #region Dispose
        /// <summary>disconnect and dispose</summary>
        public void disconnect()
        {
            Dispose();
        }
        /// <summary>Destructor of ModbusTCPMaster class.</summary>
        ~ModbusTCPMaster()
        {
            Dispose();
        }
        /// <summary>Close the TCP socket.</summary>
        public void Dispose()
        {
            // Setting tcpSocket to null makes later calls no-ops, so disconnect may be called more
            // than once and the finalizer may run after it.
            if (tcpSocket != null)
            {
                if (tcpSocket.Connected)
                {
                    try
                    {
                        tcpSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch { }//nothing to do; throws exception if connection lost
                }
                tcpSocket.Close();
                tcpSocket = null;
            }
        }
        #endregion
        #region Comm
        /// <summary>
        /// Sends one frame without reading a reply, then disconnects the socket. The reset command
        /// uses this.
        /// </summary>
        private void WriteOnlyData(byte[] data)
        {
            // See if we have an open TCP connection
            if (tcpSocket.Connected)
            {
                try
                {
                    tcpSocket.Send(data, 0, data.Length, SocketFlags.None);
                    tcpSocket.Disconnect(false);
                    return;
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.ToString());
                    return;
                }
            }
        }

        private byte[] WriteData(byte[] data)
        {
            // See if we have an open TCP connection
            if (tcpSocket.Connected)
            {
                try
                {
                    tcpSocket.Send(data, 0, data.Length, SocketFlags.None);
                    // Reply layout: bytes 0-5 are the header, 6 the unit, 7 the function code, 8
                    // the byte count, and data starts at 9.
                    // A reply with another transaction id answers an earlier request after its
                    // timeout: it is passed over and the next reply read.
                    int bytes;
                    do
                    {
                        bytes = tcpSocket.Receive(tcpBuffer, 0, tcpBuffer.Length, SocketFlags.None);
                        if (bytes == 0)
                            return null; //error: closed connection
                    } while (tcpBuffer[0] != data[0] || tcpBuffer[1] != data[1]);

                    byte fc = tcpBuffer[7];

                    // A set high bit marks a Modbus exception reply.
                    if (fc > 0x80)
                        return null;

                    byte[] payload;
                    // 100 is 0x64, the custom function code every FC_SFAR request uses. Their
                    // replies take this branch and yield a single-byte payload.
                    if (fc == 100 || fc == 101) //device responded with ERR
                    {
                        payload = new byte[1];
                        payload[0] = tcpBuffer[8]; //length of ERR msg
                    }
                    else
                    {
                        payload = new byte[tcpBuffer[8]];
                        System.Array.Copy(tcpBuffer, 9, payload, 0, tcpBuffer[8]);
                    }
                    return payload;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                    return null;
                }
            }

            return null;
        }
        #endregion
        #region FC custom
        /// <summary>
        /// Frame layout shared by the custom commands: bytes 0-1 transaction id, 2-3 protocol id
        /// left zero, 4-5 length of everything after byte 5, 6 unit, 7 function code 0x64, 8
        /// command.
        /// </summary>
        public byte[] FC_SFAR_CMD_WriteToREGFILE(ushort id, byte unit, byte regFileNo, uint regFileValue)
        {
            byte[] FcToSNVM = new byte[14];
            byte[] byteId = BitConverter.GetBytes(id);
            // BitConverter is little-endian on this platform, so byte 1 is the high byte and the
            // id goes out big-endian.
            FcToSNVM[0] = byteId[1]; FcToSNVM[1] = byteId[0]; //transaction identifier
            // Big-endian length of the unit id plus the PDU: 14 - 6 = 8, sent as 00 08.
            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(FcToSNVM.Length - 6)));
            FcToSNVM[4] = byteLength[0]; FcToSNVM[5] = byteLength[1]; //length = nr. of bytes till end
            FcToSNVM[6] = unit; //slave address
            FcToSNVM[7] = 0x64; //func code, custom
            FcToSNVM[8] = 0x01; //CMD_WRITE_TO_REGFILE
            FcToSNVM[9] = regFileNo; //regFileNo
            // Unlike the header, the value goes out little-endian, so 1 becomes 01 00 00 00.
            BitConverter.GetBytes(regFileValue).CopyTo(FcToSNVM, 10);
            byte[] received = WriteData(FcToSNVM); //received = null in case of error
            return received;
        }

        public byte[] FC_SFAR_CMD_DefSet(ushort id, byte unit)
        {
            byte[] FcRestore = new byte[9];
            byte[] byteId = BitConverter.GetBytes(id);
            FcRestore[0] = byteId[1]; FcRestore[1] = byteId[0]; //transaction identifier
            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(FcRestore.Length - 6)));
            FcRestore[4] = byteLength[0]; FcRestore[5] = byteLength[1]; //length = nr. of bytes till end
            FcRestore[6] = unit; //slave address
            FcRestore[7] = 0x64; //func code, custom
            FcRestore[8] = 0x20; //CMD_DEF_SET
            byte[] received = WriteData(FcRestore); //received = null in case of error
            return received;
        }

        public void FC_SFAR_CMD_Reset(ushort id, byte unit)
        {
            byte[] FcReset = new byte[9];
            byte[] byteId = BitConverter.GetBytes(id);
            FcReset[0] = byteId[1]; FcReset[1] = byteId[0]; //transaction identifier
            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(FcReset.Length - 6)));
            FcReset[4] = byteLength[0]; FcReset[5] = byteLength[1]; //length = nr. of bytes till end
            FcReset[6] = unit; //slave address
            FcReset[7] = 0x64; //func code, custom
            FcReset[8] = 0x00; //CMD_RESET
            WriteOnlyData(FcReset);
        }

        public byte[] FC_SFAR_CMD_FORMAT(ushort id, byte unit)
        {
            byte[] FcFormat = new byte[9];
            byte[] byteId = BitConverter.GetBytes(id);
            FcFormat[0] = byteId[1]; FcFormat[1] = byteId[0]; //transaction identifier
            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(FcFormat.Length - 6)));
            FcFormat[4] = byteLength[0]; FcFormat[5] = byteLength[1]; //length = nr. of bytes till end
            FcFormat[6] = unit; //slave address
            FcFormat[7] = 0x64; //func code, custom
            FcFormat[8] = 0x0C; //CMD_FORMAT
            byte[] received = WriteData(FcFormat); //received = null in case of error
            return received;
        }

        public byte[] FC_SFAR_CMD_OpenFile(ushort id, byte unit, string fileName, byte mode)
        {
            // The extra byte after the name stays zero and ends the name. "firmware.bin" gives 10
            // + 12 + 1 = 23 bytes, with length field 17.
            byte[] FcOpenFile = new byte[10 + fileName.Length + 1];
            byte[] byteId = BitConverter.GetBytes(id);
            FcOpenFile[0] = byteId[1]; FcOpenFile[1] = byteId[0]; //transaction identifier
            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(FcOpenFile.Length - 6)));
            FcOpenFile[4] = byteLength[0]; FcOpenFile[5] = byteLength[1]; //length = nr. of bytes till end
            FcOpenFile[6] = unit; //slave address
            FcOpenFile[7] = 0x64; //func code, custom
            FcOpenFile[8] = 0x02; //CMD_OPEN_FILE
            FcOpenFile[9] = mode; //open mode
            // ASCII gives one byte per character, so the copy fits exactly. Characters outside
            // ASCII become '?'.
            System.Text.Encoding.ASCII.GetBytes(fileName).CopyTo(FcOpenFile, 10);
            byte[] received = WriteData(FcOpenFile); //received = null in case of error
            return received;
        }

        public byte[] FC_SFAR_CMD_CloseFile(ushort id, byte unit)
        {
            byte[] FcCloseFile = new byte[9];
            byte[] byteId = BitConverter.GetBytes(id);
            FcCloseFile[0] = byteId[1]; FcCloseFile[1] = byteId[0]; //transaction identifier
            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(FcCloseFile.Length - 6)));
            FcCloseFile[4] = byteLength[0]; FcCloseFile[5] = byteLength[1]; //length = nr. of bytes till end
            FcCloseFile[6] = unit; //slave address
            FcCloseFile[7] = 0x64; //func code, custom
            FcCloseFile[8] = 0x05; //CMD_CLOSE_FILE
            byte[] received = WriteData(FcCloseFile); //received = null in case of error
            return received;
        }

        /// <summary>
        /// bytes may be 0-255, but dataToWrite must hold at least that many. A 128-byte chunk makes
        /// a 142-byte frame with length field 136.
        /// </summary>
        public bool FC_SFAR_CMD_WriteFile(ushort id, byte unit, UInt32 offset, byte bytes, byte[] dataToWrite)
        {
            byte[] FcWriteFile = new byte[14 + bytes];
            byte[] byteId = BitConverter.GetBytes(id);
            FcWriteFile[0] = byteId[1]; FcWriteFile[1] = byteId[0]; //transaction identifier
            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(FcWriteFile.Length - 6)));
            FcWriteFile[4] = byteLength[0]; FcWriteFile[5] = byteLength[1]; //length = nr. of bytes till end
            FcWriteFile[6] = unit; //slave address
            FcWriteFile[7] = 0x64; //func code, custom
            FcWriteFile[8] = 0x04; //CMD_WRITE_FILE
            // The offset is little-endian at bytes 9-12, so 256 is 00 01 00 00.
            BitConverter.GetBytes(offset).CopyTo(FcWriteFile, 9);
            FcWriteFile[13] = bytes;
            System.Array.Copy(dataToWrite, 0, FcWriteFile, 14, bytes);
            byte[] received = WriteData(FcWriteFile); //received = null in case of error
            // Replies with function code 0x64 always carry one byte, so any non-null reply counts
            // as success here.
            if (received == null || received.Length == 0)
                return false;
            else
                return true;
        }
        #endregion

        /// <summary>
        /// Standard function 3 read of holding registers. The request is always 12 bytes with
        /// length field 6.
        /// </summary>
        public bool SendFc3(ushort id, byte address, ushort start, ushort registers, ref short[] values)
        {
            byte[] toSlave = new byte[12];
            byte[] modbusRcv;

            //0,1 - TRANSACTION INDENTIFIER - 2 Bytes	
            toSlave[0] = (byte)(id >> 8);
            toSlave[1] = (byte)id;

            byte[] byteLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(toSlave.Length - 6)));
            toSlave[4] = byteLength[0];
            toSlave[5] = byteLength[1];

            toSlave[6] = address; //device address
            toSlave[7] = 0x03; //func code
            toSlave[8] = (byte)(start >> 8); //start addr high
            toSlave[9] = (byte)start; //start addr low
            toSlave[10] = (byte)(registers >> 8); //nr of registers high
            toSlave[11] = (byte)registers; //nr of registers low

            modbusRcv = WriteData(toSlave);
            if (modbusRcv == null) return false;
            // Each register is two data bytes, high byte first.
            for (int i = 0; i < registers; i++)
                values[i] = (short)((modbusRcv[2 * i] << 8) | modbusRcv[2 * i + 1]);
            return true;
        }
    }
}
