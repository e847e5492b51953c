// Stand-in for SQL Server: just enough TDS 7.4 on 127.0.0.1:1433 for Mono's SqlClient, with the
// statements run on one in-memory SQLite database loaded from db/SMSService.sql. No sign-in is
// checked. Its Main also starts the SMS gateway stand-in. Run: mono StandIns.exe db/SMSService.sql
namespace StandIns
{
    using Mono.Data.Sqlite;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public static class SqlServerStandIn
    {
        private static readonly byte[] baCollation = { 9, 4, 0xD0, 0, 0x34 };
        private static SqliteConnection objDatabase;
        private static Dictionary<string, string> dProcedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps each "CREATE PROCEDURE name AS ..." batch by name, runs every other batch, then
        /// serves each client on its own thread.
        /// </summary>
        public static void Main(string[] args)
        {
            objDatabase = new SqliteConnection("Data Source=:memory:");
            objDatabase.Open();
            foreach (string strBatch in Regex.Split(File.ReadAllText(args[0]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                // Only procedures declared without parameters match here; their body is stored as
                // text and run unchanged when the procedure is called.
                Match objProcedure = Regex.Match(strBatch, @"^\s*CREATE\s+PROCEDURE\s+(\w+)\s+AS\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (objProcedure.Success)
                {
                    dProcedures[objProcedure.Groups[1].Value] = objProcedure.Groups[2].Value;
                }
                else if (strBatch.Trim().Length > 0)
                {
                    new SqliteCommand(strBatch, objDatabase).ExecuteNonQuery();
                }
            }
            new Thread(SmsGatewayStandIn.Run).Start();
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 1433);
            objListener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, SMS gateway stand-in on 127.0.0.1:8089");
            while (true)
            {
                TcpClient objClient = objListener.AcceptTcpClient();
                // Every connection shares the one in-memory database, and Run locks it, so
                // statements from all clients run one at a time.
                new Thread(() => Serve(objClient)).Start();
            }
        }

        private static void Serve(TcpClient objClient)
        {
            try
            {
                using (objClient)
                {
                    NetworkStream objStream = objClient.GetStream();
                    byte[] baRequest;
                    int iType;
                    while ((baRequest = ReadMessage(objStream, out iType)) != null)
                    {
                        MemoryStream objReply = new MemoryStream();
                        BinaryWriter objWriter = new BinaryWriter(objReply);
                        if (iType == 0x12)
                        {
                            // PRELOGIN: VERSION, ENCRYPTION = 2 (not supported), INSTOPT, THREADID, MARS.
                            objWriter.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 208, 0, 0, 2, 0, 0 });
                        }
                        else if (iType == 0x10)
                        {
                            Login(objWriter);
                        }
                        else if (iType == 0x01)
                        {
                            int iHeaders = BitConverter.ToInt32(baRequest, 0);
                            Run(objWriter, Encoding.Unicode.GetString(baRequest, iHeaders, baRequest.Length - iHeaders), new List<SqliteParameter>());
                        }
                        else if (iType == 0x03)
                        {
                            Rpc(objWriter, baRequest);
                        }
                        Send(objStream, objReply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Reads packets until the one whose status has bit 0x01 and returns their joined payloads.
        /// </summary>
        private static byte[] ReadMessage(Stream objStream, out int iType)
        {
            MemoryStream objMessage = new MemoryStream();
            byte[] baHeader = new byte[8];
            do
            {
                iType = 0;
                if (!ReadFull(objStream, baHeader))
                {
                    return null;
                }
                iType = baHeader[0];
                byte[] baBody = new byte[((baHeader[2] << 8) | baHeader[3]) - 8];
                if (!ReadFull(objStream, baBody))
                {
                    return null;
                }
                objMessage.Write(baBody, 0, baBody.Length);
            }
            while ((baHeader[1] & 1) == 0);
            return objMessage.ToArray();
        }

        private static bool ReadFull(Stream objStream, byte[] baBuffer)
        {
            for (int iRead = 0, iCount; iRead < baBuffer.Length; iRead += iCount)
            {
                if ((iCount = objStream.Read(baBuffer, iRead, baBuffer.Length - iRead)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Send(Stream objStream, byte[] baReply)
        {
            int iOffset = 0;
            byte bPacketId = 1;
            do
            {
                int iLength = Math.Min(4088, baReply.Length - iOffset);
                byte bStatus = (byte)(iOffset + iLength == baReply.Length ? 1 : 0);
                objStream.Write(new byte[] { 4, bStatus, (byte)((iLength + 8) >> 8), (byte)(iLength + 8), 0, 0, bPacketId++, 0 }, 0, 8);
                objStream.Write(baReply, iOffset, iLength);
                iOffset += iLength;
            }
            while (iOffset < baReply.Length);
        }

        private static void Login(BinaryWriter objWriter)
        {
            Token(objWriter, 0xE3, w => { w.Write((byte)1); BVarChar(w, "master"); BVarChar(w, "master"); });
            Token(objWriter, 0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(baCollation); w.Write((byte)0); });
            Token(objWriter, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "StandIns"); w.Write(new byte[] { 15, 0, 0, 0 }); });
            Token(objWriter, 0xE3, w => { w.Write((byte)4); BVarChar(w, "4096"); BVarChar(w, "4096"); });
            Done(objWriter, 0, 0);
        }

        /// <summary>
        /// An sp_executesql RPC: the statement, the parameter definitions, then each named value
        /// (NVARCHAR, NVARCHAR(MAX) or INTN).
        /// </summary>
        private static void Rpc(BinaryWriter objWriter, byte[] baRequest)
        {
            BinaryReader objReader = new BinaryReader(new MemoryStream(baRequest));
            objReader.BaseStream.Position = objReader.ReadInt32() + 6;
            string strSql = null;
            List<SqliteParameter> lstParameters = new List<SqliteParameter>();
            while (objReader.BaseStream.Position < baRequest.Length)
            {
                string strName = Encoding.Unicode.GetString(objReader.ReadBytes(objReader.ReadByte() * 2));
                objReader.ReadByte();
                object objValue;
                if (objReader.ReadByte() == 0x26)
                {
                    objReader.ReadByte();
                    objValue = objReader.ReadByte() == 0 ? null : (object)objReader.ReadInt32();
                }
                else
                {
                    ushort iMaxLength = objReader.ReadUInt16();
                    objReader.ReadBytes(5);
                    objValue = iMaxLength == 0xFFFF ? ReadPlp(objReader) : ReadNVarChar(objReader);
                }
                if (strSql == null)
                {
                    strSql = (string)objValue;
                }
                else if (strName.Length > 0)
                {
                    lstParameters.Add(new SqliteParameter(strName, objValue));
                }
            }
            Run(objWriter, strSql, lstParameters);
        }

        private static string ReadNVarChar(BinaryReader objReader)
        {
            ushort iLength = objReader.ReadUInt16();
            return iLength == 0xFFFF ? null : Encoding.Unicode.GetString(objReader.ReadBytes(iLength));
        }

        private static string ReadPlp(BinaryReader objReader)
        {
            if (objReader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream objValue = new MemoryStream();
            for (int iChunk; (iChunk = objReader.ReadInt32()) != 0;)
            {
                objValue.Write(objReader.ReadBytes(iChunk), 0, iChunk);
            }
            return Encoding.Unicode.GetString(objValue.ToArray());
        }

        /// <summary>
        /// Runs a batch, or the statements of "Exec name", and writes each result set as NVARCHAR
        /// columns. A failure becomes an ERROR token of class 16.
        /// </summary>
        private static void Run(BinaryWriter objWriter, string strSql, List<SqliteParameter> lstParameters)
        {
            // Only a bare "Exec name" with no arguments is recognised; an unknown name throws
            // KeyNotFoundException and comes back as the generic class-16 error, not as SQL
            // Server's own error for a missing procedure.
            Match objExec = Regex.Match(strSql, @"^\s*Exec\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            lock (objDatabase)
            {
                try
                {
                    using (SqliteCommand objCommand = new SqliteCommand(objExec.Success ? dProcedures[objExec.Groups[1].Value] : strSql, objDatabase))
                    {
                        objCommand.Parameters.AddRange(lstParameters.ToArray());
                        using (SqliteDataReader objReader = objCommand.ExecuteReader())
                        {
                            do
                            {
                                if (objReader.FieldCount == 0)
                                {
                                    continue;
                                }
                                objWriter.Write((byte)0x81);
                                objWriter.Write((ushort)objReader.FieldCount);
                                for (int i = 0; i < objReader.FieldCount; i++)
                                {
                                    // Every column is described with one fixed string type and
                                    // every value is sent as its ToString text, so numbers and
                                    // dates reach SqlClient as strings, where SQL Server would
                                    // send the column's real type.
                                    objWriter.Write(0);
                                    objWriter.Write((ushort)1);
                                    objWriter.Write((byte)0xE7);
                                    objWriter.Write((ushort)8000);
                                    objWriter.Write(baCollation);
                                    BVarChar(objWriter, objReader.GetName(i));
                                }
                                long lRows = 0;
                                for (; objReader.Read(); lRows++)
                                {
                                    objWriter.Write((byte)0xD1);
                                    for (int i = 0; i < objReader.FieldCount; i++)
                                    {
                                        byte[] baValue = objReader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(objReader.GetValue(i).ToString());
                                        objWriter.Write((ushort)(baValue == null ? 0xFFFF : baValue.Length));
                                        objWriter.Write(baValue ?? new byte[0]);
                                    }
                                }
                                Done(objWriter, 0x11, lRows);
                            }
                            while (objReader.NextResult());
                            Done(objWriter, 0x10, Math.Max(objReader.RecordsAffected, 0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error number is always 50000 and the state always 1, whatever SQLite
                    // reported; only the message text carries the cause.
                    Token(objWriter, 0xAA, w => { w.Write(50000); w.Write((byte)1); w.Write((byte)16); w.Write((ushort)ex.Message.Length); w.Write(Encoding.Unicode.GetBytes(ex.Message)); BVarChar(w, ""); BVarChar(w, ""); w.Write(1); });
                    Done(objWriter, 2, 0);
                }
            }
        }

        private static void Token(BinaryWriter objWriter, byte bToken, Action<BinaryWriter> fnBody)
        {
            MemoryStream objBody = new MemoryStream();
            fnBody(new BinaryWriter(objBody));
            objWriter.Write(bToken);
            objWriter.Write((ushort)objBody.Length);
            objWriter.Write(objBody.ToArray());
        }

        private static void BVarChar(BinaryWriter objWriter, string strValue)
        {
            objWriter.Write((byte)strValue.Length);
            objWriter.Write(Encoding.Unicode.GetBytes(strValue));
        }

        private static void Done(BinaryWriter objWriter, ushort iStatus, long lCount)
        {
            objWriter.Write((byte)0xFD);
            objWriter.Write(iStatus);
            objWriter.Write((ushort)0);
            objWriter.Write(lCount);
        }
    }
}
