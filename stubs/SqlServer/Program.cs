// Stand-in for SQL Server: a TCP server on this machine that speaks the part of TDS 7.4 that
// Mono's System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batch, RPC
// sp_executesql) and hands every statement to SQLite, one SQLite connection per client.
// Usage: SqlServer <port> <database file> <user> <password>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

class SqlServer
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static string databaseFile, user, password;

    static void Main(string[] args)
    {
        databaseFile = args[1];
        user = args[2];
        password = args[3];
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Listening on {0}", listener.LocalEndpoint);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)).Start();
        }
    }

    static void Serve(TcpClient client)
    {
        SqliteConnection db = null;
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    byte[] data = ReadMessage(stream, out byte type);
                    var reply = new BinaryWriter(new MemoryStream());
                    if (type == 0x12)
                        Prelogin(reply);
                    else if (type == 0x10)
                        db = Login(data, reply);
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(data, 0);
                        Execute(db, Encoding.Unicode.GetString(data, headers, data.Length - headers), new List<SqliteParameter>(), reply, 0xFD);
                    }
                    else if (type == 0x03)
                        Rpc(db, data, reply);
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    if (type == 0x10 && db == null)
                        break;
                }
            }
            catch (IOException) { }
            finally
            {
                db?.Dispose();
            }
        }
    }

    // A message is one or more packets; the last has bit 0x01 in its status byte.
    static byte[] ReadMessage(Stream stream, out byte type)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        } while ((header[1] & 0x01) == 0);
        return data.ToArray();
    }

    static void Send(Stream stream, byte[] data)
    {
        int offset = 0;
        byte packet = 1;
        do
        {
            int length = Math.Min(4096 - 8, data.Length - offset);
            byte status = (byte)(offset + length == data.Length ? 0x01 : 0x00);
            stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    static void Prelogin(BinaryWriter w)
    {
        // VERSION (6 bytes at offset 11), ENCRYPTION (1 byte at offset 17): not supported.
        w.Write(new byte[] { 0x00, 0x00, 11, 0x00, 6, 0x01, 0x00, 17, 0x00, 1, 0xFF });
        w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 });
        // Answers that encryption is not supported, so the connection stays unencrypted, where SQL
        // Server can encrypt it.
        w.Write((byte)0x02);
    }

    static SqliteConnection Login(byte[] data, BinaryWriter w)
    {
        string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);

        // Each password byte had its nibbles swapped, then was XORed with 0xA5.
        byte[] secret = data.Skip(BitConverter.ToUInt16(data, 44)).Take(BitConverter.ToUInt16(data, 46) * 2)
            .Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray();
        string login = Field(40);
        if (login != user || Encoding.Unicode.GetString(secret) != password)
        {
            Error(w, 18456, 14, string.Format("Login failed for user '{0}'.", login));
            Done(w, 0xFD, 0x02, 0);
            return null;
        }

        var db = new SqliteConnection("Data Source=" + databaseFile);
        db.Open();
        // The database the client names is only echoed back as the current one and never checked,
        // while SQL Server fails the login when it can't open that database.
        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, Field(68)); t.Write((byte)0); });
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(t, "SqlServer stand-in"); t.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
        Done(w, 0xFD, 0x00, 0);
        return db;
    }

    // sp_executesql: the SQL text, the declaration list, then the named parameters.
    static void Rpc(SqliteConnection db, byte[] data, BinaryWriter w)
    {
        int pos = BitConverter.ToInt32(data, 0) + 6;
        var parameters = new List<SqliteParameter>();
        string sql = null;
        // The declaration list at index 1 is skipped, so values reach SQLite as the client sent
        // them and are not converted to the declared types as SQL Server does.
        for (int index = 0; pos < data.Length; index++)
        {
            string name = Encoding.Unicode.GetString(data, pos + 1, data[pos] * 2);
            pos += 2 + data[pos] * 2;
            object value = ReadValue(data, ref pos);
            if (index == 0)
                sql = (string)value;
            else if (index > 1)
                parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
        }
        Execute(db, sql, parameters, w, 0xFE);
    }

    static object ReadValue(byte[] data, ref int pos)
    {
        byte type = data[pos++];
        if (type == 0xE7)
        {
            int length = BitConverter.ToUInt16(data, pos + 7);
            pos += 9;
            if (length == 0xFFFF)
                return null;
            pos += length;
            return Encoding.Unicode.GetString(data, pos - length, length);
        }
        if (type != 0x26 && type != 0x6D)
            throw new NotSupportedException(string.Format("TDS type 0x{0:X2}", type));
        int size = data[pos + 1];
        pos += 2 + size;
        if (size == 0)
            return null;
        if (type == 0x6D)
            return size == 8 ? BitConverter.ToDouble(data, pos - size) : BitConverter.ToSingle(data, pos - size);
        return size == 8 ? BitConverter.ToInt64(data, pos - size) : size == 4 ? BitConverter.ToInt32(data, pos - size)
            : size == 2 ? BitConverter.ToInt16(data, pos - size) : data[pos - size];
    }

    static void Execute(SqliteConnection db, string sql, List<SqliteParameter> parameters, BinaryWriter w, byte done)
    {
        try
        {
            using (SqliteCommand command = db.CreateCommand())
            {
                // Statements run as SQLite SQL with only @@identity rewritten, so T-SQL that
                // SQLite lacks fails here.
                command.CommandText = Regex.Replace(sql, "@@identity", "last_insert_rowid()", RegexOptions.IgnoreCase);
                command.Parameters.AddRange(parameters);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            Done(w, (byte)(done == 0xFE ? 0xFF : 0xFD), 0x11, WriteResult(reader, w));
                    } while (reader.NextResult());
                    Done(w, done, 0x10, Math.Max(reader.RecordsAffected, 0));
                }
            }
        }
        catch (SqliteException e)
        {
            // Every SQLite error goes out as number 50000, severity 16, while SQL Server gives
            // each error its own number.
            Error(w, 50000, 16, e.Message);
            Done(w, done, 0x02, 0);
        }
    }

    // Each column's type follows its first non-null value: integer, real, else text.
    static int WriteResult(SqliteDataReader reader, BinaryWriter w)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        var types = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int c = 0; c < types.Length; c++)
        {
            object first = rows.Select(r => r[c]).FirstOrDefault(v => v != DBNull.Value);
            // Each column is sent as bigint, float or nvarchar by its first non-null value, and an
            // all-null column as nvarchar, where SQL Server sends the declared type.
            types[c] = (byte)(first is long ? 0x26 : first is double ? 0x6D : 0xE7);
            w.Write(0u);
            w.Write((ushort)0x0001);
            w.Write(types[c]);
            if (types[c] == 0xE7)
            {
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else
                w.Write((byte)8);
            BVarChar(w, reader.GetName(c));
        }

        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < types.Length; c++)
            {
                if (types[c] == 0xE7)
                {
                    byte[] text = row[c] == DBNull.Value ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
                    w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                    w.Write(text ?? new byte[0]);
                }
                else if (row[c] == DBNull.Value)
                    w.Write((byte)0);
                else
                {
                    w.Write((byte)8);
                    if (types[c] == 0x26)
                        w.Write(Convert.ToInt64(row[c]));
                    else
                        w.Write(Convert.ToDouble(row[c]));
                }
            }
        }
        return rows.Count;
    }

    static void Error(BinaryWriter w, int number, byte severity, string message)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write(severity);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(t, "SqlServer stand-in");
            BVarChar(t, "");
            t.Write(1);
        });
    }

    static void Done(BinaryWriter w, byte token, ushort status, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var content = new MemoryStream();
        body(new BinaryWriter(content));
        w.Write(token);
        w.Write((ushort)content.Length);
        w.Write(content.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
