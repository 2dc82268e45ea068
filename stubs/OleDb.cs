// Stand-in for the Visual FoxPro OLE DB provider (System.Data.OleDb), which Mono does not implement.
// Compiled into the service only off Windows; it hands the work to PostgreSQL through Npgsql:
// a StoredProcedure command "Name(?,?)" runs SELECT * FROM Name(@p1, @p2) with the parameters
// in the order they were added, a text command runs as written.
using System.Collections;
using System.Data.Common;
using Npgsql;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        public NpgsqlConnection Connection;

        public OleDbConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class OleDbCommand : IDisposable
    {
        NpgsqlCommand command;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            command = new NpgsqlCommand(commandText, connection.Connection);
        }

        /// <summary>
        /// Unlike OleDbCommand, whose CommandType starts as Text, this auto-property starts at 0,
        /// which matches no CommandType member; ExecuteReader then runs the command as written, as
        /// it does for Text.
        /// </summary>
        public CommandType CommandType { get; set; }

        /// <summary>
        /// Returns Npgsql's parameter collection, not an OleDbParameterCollection.
        /// </summary>
        public NpgsqlParameterCollection Parameters
        {
            get { return command.Parameters; }
        }

        public OleDbDataReader ExecuteReader()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                string[] names = new string[command.Parameters.Count];
                for (int i = 0; i < names.Length; i++)
                {
                    // OleDb binds '?' markers by position and ignores parameter names; here each
                    // ParameterName is written into the call text as @name, so the names become
                    // part of the SQL.
                    names[i] = "@" + command.Parameters[i].ParameterName;
                }
                command.CommandText = "SELECT * FROM " + command.CommandText.Split('(')[0]
                    + "(" + string.Join(", ", names) + ")";
            }
            return new OleDbDataReader(command.ExecuteReader());
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class OleDbDataReader : DbDataReader
    {
        DbDataReader reader;

        public OleDbDataReader(DbDataReader reader)
        {
            this.reader = reader;
        }

        public override object this[int ordinal] { get { return reader[ordinal]; } }
        public override object this[string name] { get { return reader[name]; } }
        public override int Depth { get { return reader.Depth; } }
        public override int FieldCount { get { return reader.FieldCount; } }
        public override bool HasRows { get { return reader.HasRows; } }
        public override bool IsClosed { get { return reader.IsClosed; } }
        public override int RecordsAffected { get { return reader.RecordsAffected; } }

        public override bool Read() { return reader.Read(); }
        public override bool NextResult() { return reader.NextResult(); }
        public override void Close() { reader.Close(); }
        public override DataTable GetSchemaTable() { return reader.GetSchemaTable(); }
        public override IEnumerator GetEnumerator() { return reader.GetEnumerator(); }
        public override string GetName(int ordinal) { return reader.GetName(ordinal); }
        public override int GetOrdinal(string name) { return reader.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return reader.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return reader.GetFieldType(ordinal); }
        public override object GetValue(int ordinal) { return reader.GetValue(ordinal); }
        public override int GetValues(object[] values) { return reader.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return reader.IsDBNull(ordinal); }
        public override bool GetBoolean(int ordinal) { return reader.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return reader.GetByte(ordinal); }
        public override char GetChar(int ordinal) { return reader.GetChar(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return reader.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return reader.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return reader.GetDouble(ordinal); }
        public override float GetFloat(int ordinal) { return reader.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return reader.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return reader.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return reader.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return reader.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return reader.GetString(ordinal); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }
    }
}
