using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Monitor
{
    /// <summary>
    /// TCP link to one module: telnet command lines (port 23) or Modbus TCP requests (port 502).
    /// One object serves module after module: Dispose closes the link and ConnectSync opens the
    /// next one.
    /// </summary>
    public class modbus : IDisposable
    {
        public const int iConnectTimeout = 500;//ms
        public const int iReplyTimeout = 1000;//ms

        private TcpClient client;
        private NetworkStream stream;
        private StreamReader reader;
        private ushort transaction;

        /// <summary>
        /// Short text of the last outcome; the hint shows it as STATUS.
        /// </summary>
        public string _STATUS = "";

        public bool ConnectSync(string Address, int Port)
        {
            Dispose();
            client = new TcpClient();
            try
            {
                IAsyncResult ar = client.BeginConnect(Address, Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(iConnectTimeout))
                {
                    _STATUS = "No connection: timeout";
                    Dispose();
                    return false;
                }
                client.EndConnect(ar);
            }
            catch (SocketException e)
            {
                _STATUS = "No connection: " + e.Message;
                Dispose();
                return false;
            }
            stream = client.GetStream();
            stream.ReadTimeout = stream.WriteTimeout = iReplyTimeout;
            reader = new StreamReader(stream, Encoding.ASCII);
            _STATUS = "Connected";
            return true;
        }

        /// <summary>
        /// Sends one command line and parses the reply line; null when no reply comes.
        /// </summary>
        public ParceTelnet Telnet(byte[] Command)
        {
            try
            {
                stream.Write(Command, 0, Command.Length);
                stream.Write(new byte[] { 13, 10 }, 0, 2);
                string line = reader.ReadLine();
                if (line == null)
                {
                    _STATUS = "No reply: closed";
                    return null;
                }
                _STATUS = "OK";
                return new ParceTelnet(line);
            }
            catch (IOException)
            {
                _STATUS = "No reply";
                return null;
            }
        }

        /// <summary>
        /// Modbus TCP function 3 (read holding registers) to unit 1; true when a well-formed reply
        /// with NumRegs registers comes.
        /// </summary>
        public bool ReadHoldingRegister1(byte Reg, byte NumRegs)
        {
            transaction++;
            byte[] req = { (byte)(transaction >> 8), (byte)transaction, 0, 0, 0, 6, 1, 3, 0, Reg, 0, NumRegs };
            try
            {
                stream.Write(req, 0, req.Length);
                byte[] head = new byte[9];//MBAP header, function, byte count
                vReadAll(head);
                vReadAll(new byte[((head[4] << 8) | head[5]) - 3]);
                bool bOk = head[0] == req[0] && head[1] == req[1] && head[7] == 3 && head[8] == 2 * NumRegs;
                _STATUS = bOk ? "OK" : "Bad reply";
                return bOk;
            }
            catch (IOException)
            {
                _STATUS = "No reply";
                return false;
            }
        }

        private void vReadAll(byte[] buf)
        {
            for (int n = 0, r; n < buf.Length; n += r)
                if ((r = stream.Read(buf, n, buf.Length - n)) == 0)
                    throw new IOException("closed");
        }

        public void Dispose()
        {
            if (client != null)
                client.Close();//closes the stream too
            client = null;
            stream = null;
            reader = null;
        }
    }

    /// <summary>
    /// One reply line of a module: parceDict maps the index of each whitespace-separated field,
    /// counted from 0, to its integer value; fields that are not integers are left out.
    /// </summary>
    public class ParceTelnet
    {
        public class Field
        {
            public int iValue;
        }

        public Dictionary<int, Field> parceDict = new Dictionary<int, Field>();

        public ParceTelnet(string Reply)
        {
            string[] fields = Reply.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int v;
            for (int i = 0; i < fields.Length; i++)
                if (int.TryParse(fields[i], out v))
                    parceDict[i] = new Field { iValue = v };
        }
    }
}
