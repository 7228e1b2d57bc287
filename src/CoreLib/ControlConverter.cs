/*
 * Wraps a SqliteDataReader and exposes it through IDataReader, IDataRecord and IEnumerable by
 * forwarding each member straight to the wrapped reader, with no conversion or caching. The caller
 * hands over the reader at construction; from then on row position, column access, Close and
 * Dispose all act on that same reader. Usual ADO.NET order applies: call Read before reading
 * columns and stop when it returns false. Disposing the wrapper disposes the reader, so the
 * wrapper owns it.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public class ControlConverter : PageEditor, IDataReader, IDisposable, IDataRecord, System.Collections.IEnumerable
    {
        /// <summary>
        /// Every member dereferences this without a null check, so a null reader fails with
        /// NullReferenceException on the first call, not in the constructor.
        /// </summary>
        private readonly SqliteDataReader _dataReader;
        private readonly ReferenceAttribute _referenceManager;

        public ControlConverter(SqliteDataReader dataReader, ReferenceAttribute referenceManager)
        {
            _dataReader = dataReader;
            _referenceManager = referenceManager;
        }

        /// <summary>
        /// Forwards HasRows: true when the result has at least one row, whatever the current
        /// position, so it can be checked before the first Read.
        /// </summary>
        public bool RegisterCommand
        {
            get { return _dataReader.HasRows; }
        }

        public bool GetBoolean(int i)
        {
            return _dataReader.GetBoolean(i);
        }

        public byte GetByte(int i)
        {
            return _dataReader.GetByte(i);
        }

        /// <summary>
        /// Offsets and length pass through unchanged; the return value is the wrapped reader's
        /// count for this call.
        /// </summary>
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            return _dataReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        }

        public char GetChar(int i)
        {
            return _dataReader.GetChar(i);
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            return _dataReader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        }

        public IDataReader GetData(int i)
        {
            return _dataReader.GetData(i);
        }

        public string GetDataTypeName(int i)
        {
            return _dataReader.GetDataTypeName(i);
        }

        public DateTime GetDateTime(int i)
        {
            return _dataReader.GetDateTime(i);
        }

        public decimal GetDecimal(int i)
        {
            return _dataReader.GetDecimal(i);
        }

        public double GetDouble(int i)
        {
            return _dataReader.GetDouble(i);
        }

        public Type GetFieldType(int i)
        {
            return _dataReader.GetFieldType(i);
        }

        public float GetFloat(int i)
        {
            return _dataReader.GetFloat(i);
        }

        public Guid GetGuid(int i)
        {
            return _dataReader.GetGuid(i);
        }

        public short GetInt16(int i)
        {
            return _dataReader.GetInt16(i);
        }

        public int GetInt32(int i)
        {
            return _dataReader.GetInt32(i);
        }

        public long GetInt64(int i)
        {
            return _dataReader.GetInt64(i);
        }

        public string GetName(int i)
        {
            return _dataReader.GetName(i);
        }

        /// <summary>
        /// Column lookup by name goes to the wrapped reader, so name matching and the exception for
        /// an unknown name are its own.
        /// </summary>
        public int GetOrdinal(string name)
        {
            return _dataReader.GetOrdinal(name);
        }

        public string GetString(int i)
        {
            return _dataReader.GetString(i);
        }

        public object GetValue(int i)
        {
            return _dataReader.GetValue(i);
        }

        /// <summary>
        /// Fills the given array from the current row as the wrapped reader does and returns how
        /// many values it copied.
        /// </summary>
        public int GetValues(object[] values)
        {
            return _dataReader.GetValues(values);
        }

        public bool IsDBNull(int i)
        {
            return _dataReader.IsDBNull(i);
        }

        public int FieldCount
        {
            get { return _dataReader.FieldCount; }
        }

        /// <summary>
        /// Both indexers return the raw column value of the current row, boxed as object.
        /// </summary>
        public object this[int i]
        {
            get { return _dataReader[i]; }
        }

        public object this[string name]
        {
            get { return _dataReader[name]; }
        }

        /// <summary>
        /// Closing here closes the shared reader, so any other holder of it sees IsClosed as true
        /// too.
        /// </summary>
        public void Close()
        {
            _dataReader.Close();
        }

        public DataTable GetSchemaTable()
        {
            return _dataReader.GetSchemaTable();
        }

        /// <summary>
        /// Moves to the next result set for commands that yield several; row position restarts
        /// before the first row of that set.
        /// </summary>
        public bool NextResult()
        {
            return _dataReader.NextResult();
        }

        /// <summary>
        /// Advances the shared cursor; returns false once past the last row, after which column
        /// getters must not be called.
        /// </summary>
        public bool Read()
        {
            return _dataReader.Read();
        }

        public int Depth
        {
            get { return _dataReader.Depth; }
        }

        public bool IsClosed
        {
            get { return _dataReader.IsClosed; }
        }

        public int RecordsAffected
        {
            get { return _dataReader.RecordsAffected; }
        }

        /// <summary>
        /// Enumerates the underlying reader's rows, so enumerating also moves the shared cursor.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return _dataReader.GetEnumerator();
        }

        /// <summary>
        /// Disposes the wrapped reader, so the reader passed in must not be used after this wrapper
        /// is disposed.
        /// </summary>
        public void Dispose()
        {
            _dataReader.Dispose();
        }
    }
}
