// Part of the SQL Server stand-in: one TDS client connection, served on its own SQLite connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Session
    {
        const string ServerName = "SqlServer";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        //VERSION, ENCRYPTION = NOT_SUP, INSTOPT, MARS
        static readonly byte[] PreLogin = { 0x00, 0x00, 0x15, 0x00, 0x06, 0x01, 0x00, 0x1B, 0x00, 0x01, 0x02, 0x00, 0x1C, 0x00, 0x01,
            0x04, 0x00, 0x1D, 0x00, 0x01, 0xFF, 0x10, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00 };
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly SqliteConnection conn;

        public Session(TcpClient client, string connstr)
        {
            this.client = client;
            stream = client.GetStream();
            conn = new SqliteConnection(connstr);
        }

        public void Run()
        {
            try
            {
                conn.Open();
                while (true)
                {
                    int type;
                    byte[] msg = Read(out type);
                    // Only pre-login, login, SQL batch and RPC messages get an answer here; an
                    // attention or transaction-manager request is read and left unanswered, while
                    // a real SQL Server replies to both.
                    if (type == 0x12)
                        Send(PreLogin);
                    else if (type == 0x10)
                        Send(Login());
                    else if (type == 0x01)
                    {
                        //ALL_HEADERS 之后是 UTF-16 的 SQL 文本
                        int skip = BitConverter.ToInt32(msg, 0);
                        Send(Execute(Encoding.Unicode.GetString(msg, skip, msg.Length - skip), new Dictionary<string, object>(), false));
                    }
                    else if (type == 0x03)
                        Send(Rpc(msg));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                conn.Dispose();
                client.Dispose();
            }
        }

        //读一个完整的消息：直到状态位 0x01 的包为止
        byte[] Read(out int type)
        {
            MemoryStream msg = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                msg.Write(data);
                if ((header[1] & 0x01) != 0)
                    return msg.ToArray();
            }
        }

        //回复类型 0x04，每个包最多 4096 字节
        void Send(byte[] data)
        {
            int pos = 0, id = 1;
            do
            {
                int len = Math.Min(4088, data.Length - pos);
                byte[] packet = new byte[len + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(pos + len == data.Length ? 1 : 0);
                packet[2] = (byte)((len + 8) >> 8);
                packet[3] = (byte)(len + 8);
                packet[6] = (byte)id++;
                Array.Copy(data, pos, packet, 8, len);
                stream.Write(packet);
                pos += len;
            } while (pos < data.Length);
        }

        /// <summary>
        /// Any login is accepted without checking user name or password, and the reply holds only a
        /// collation change, a login acknowledgement and DONE; a real SQL Server checks the
        /// credentials and also reports the database and packet size.
        /// </summary>
        static byte[] Login()
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            //ENVCHANGE: collation
            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            byte[] name = Encoding.Unicode.GetBytes(ServerName);
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(name.Length / 2));
            w.Write(name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, 0xFD, 0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        //sp_executesql：第一个参数是语句，第二个是参数声明，其余是参数值
        byte[] Rpc(byte[] msg)
        {
            // The procedure id and option flags after the headers are skipped unread, so every RPC
            // is run as sp_executesql and its parameter declarations are dropped; a real server
            // runs the procedure it names and checks the declared types.
            int pos = BitConverter.ToInt32(msg, 0) + 6;
            string sql = "";
            Dictionary<string, object> prams = new Dictionary<string, object>();
            for (int n = 0; pos < msg.Length; n++)
            {
                string name = Encoding.Unicode.GetString(msg, pos + 1, msg[pos] * 2);
                pos += 1 + msg[pos] * 2 + 1;
                object value = ReadValue(msg, ref pos);
                if (n == 0)
                    sql = (string)value;
                else if (n > 1)
                    prams[name] = value;
            }
            return Execute(sql, prams, true);
        }

        //TYPE_INFO 和值：NVARCHAR、INTN、DATETIMN
        static object ReadValue(byte[] msg, ref int pos)
        {
            byte type = msg[pos++];
            if (type == 0xE7)
            {
                int max = BitConverter.ToUInt16(msg, pos);
                pos += 2 + 5;
                if (max != 0xFFFF)
                {
                    int len = BitConverter.ToUInt16(msg, pos);
                    pos += 2;
                    if (len == 0xFFFF)
                        return null;
                    pos += len;
                    return Encoding.Unicode.GetString(msg, pos - len, len);
                }
                //PLP：8 字节总长，然后是 4 字节长度 + 数据的块，以长度 0 结束
                ulong total = BitConverter.ToUInt64(msg, pos);
                pos += 8;
                if (total == ulong.MaxValue)
                    return null;
                MemoryStream text = new MemoryStream();
                for (int len; (len = BitConverter.ToInt32(msg, pos)) != 0; pos += len)
                {
                    pos += 4;
                    text.Write(msg, pos, len);
                }
                pos += 4;
                return Encoding.Unicode.GetString(text.ToArray());
            }
            if (type != 0x26 && type != 0x6F)
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            int size = msg[pos + 1];
            pos += 2 + size;
            if (size == 0)
                return null;
            int start = pos - size;
            if (type == 0x6F)
            {
                //自 1900-01-01 起的天数，和 1/300 秒
                DateTime date = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(msg, start))
                    .AddTicks(BitConverter.ToUInt32(msg, start + 4) * 100000L / 3);
                return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            return size == 1 ? msg[start] : size == 2 ? BitConverter.ToInt16(msg, start)
                : size == 4 ? BitConverter.ToInt32(msg, start) : BitConverter.ToInt64(msg, start);
        }

        //逐条执行语句：结果集的每一列都以 NVARCHAR(MAX) 返回；出错时返回 ERROR
        byte[] Execute(string sql, Dictionary<string, object> prams, bool rpc)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            try
            {
                foreach (string statement in TSql.Split(TSql.Translate(sql)))
                {
                    using SqliteCommand cmd = new SqliteCommand(statement, conn);
                    foreach (KeyValuePair<string, object> p in prams)
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using SqliteDataReader r = cmd.ExecuteReader();
                    long count = r.RecordsAffected;
                    if (r.FieldCount > 0)
                    {
                        w.Write((byte)0x81);
                        w.Write((ushort)r.FieldCount);
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            w.Write(0);
                            w.Write((ushort)1);
                            w.Write((byte)0xE7);
                            w.Write((ushort)0xFFFF);
                            w.Write(Collation);
                            BVarChar(w, r.GetName(i));
                        }
                        for (count = 0; r.Read(); count++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                if (r.IsDBNull(i))
                                {
                                    w.Write(ulong.MaxValue);
                                    continue;
                                }
                                byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ulong)value.Length);
                                if (value.Length > 0)
                                {
                                    w.Write(value.Length);
                                    w.Write(value);
                                }
                                w.Write(0);
                            }
                        }
                    }
                    Done(w, rpc ? 0xFF : 0xFD, 0x11, count);
                }
                Done(w, rpc ? 0xFE : 0xFD, 0, 0);
            }
            catch (Exception e)
            {
                // Any failure becomes one ERROR token with number 50000, state 1, class 16 and the
                // SQLite message text, whereas SQL Server reports its own error number, such as
                // 208 for an unknown table.
                byte[] text = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + ServerName.Length * 2 + 1 + 4));
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)(text.Length / 2));
                w.Write(text);
                BVarChar(w, ServerName);
                BVarChar(w, "");
                w.Write(1);
                Done(w, rpc ? 0xFE : 0xFD, 0x02, 0);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Done(BinaryWriter w, int token, int status, long count)
        {
            w.Write((byte)token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
