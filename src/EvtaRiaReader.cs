/*
 * Wraps an IDataReader so that the column names callers see are aliases taken from the owning
 * TDCommand's server-object select list, while values are still read by ordinal from the inner
 * reader. GetName maps a field name to its alias, and GetOrdinal maps an alias back before asking
 * the inner reader; the string indexer goes through GetOrdinal. GetBoolean and GetString turn NULL
 * into false and an empty string, and GetBoolean also accepts integer columns. TDCommand must be
 * set before GetName, GetOrdinal or the string indexer is used, since the mapping reads its
 * ServerObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RaldaNo.EvtaRia.Core;

namespace RaldaNo.EvtaRia.MSSQL
{
    public class EvtaRiaReader : ITDDataReader, ITDAliasReader
    {
        /// <summary>
        /// Starts empty and is replaced wholesale by the second constructor and by SetSelectString,
        /// never appended to.
        /// </summary>
        private List<TDAlias> m_Aliases = new List<TDAlias>();

        public List<TDAlias> Aliases => m_Aliases;

        public IDataReader DataReader { get; private set; }
        /// <summary>
        /// TDCommand's ExecuteReader methods set this to the command that produced the reader; the
        /// name mapping below dereferences it.
        /// </summary>
        public TDCommand TDCommand { get; set; }

        public int FieldCount => DataReader.FieldCount;

        #region Method Declaration

        public string GetName(int i)
        {
            // Example: with the select list "ID AS CODE", GetName on the ID column returns "CODE".
            // A column with no alias in the list keeps its own name.
            return GetAliasByFieldName(DataReader.GetName(i));
        }
        public string GetDataTypeName(int i)
        {
            return DataReader.GetDataTypeName(i);
        }
        public Type GetFieldType(int i)
        {
            return DataReader.GetFieldType(i);
        }

        /// <summary>
        /// The string indexer finds the column by its alias, as GetOrdinal does.
        /// </summary>
        object IDataRecord.this[int i] => DataReader[i];

        object IDataRecord.this[string name] => DataReader[GetOrdinal(name)];

        public object GetValue(int i)
        {
            return DataReader.GetValue(i);
        }
        public int GetValues(object[] values)
        {
            return DataReader.GetValues(values);
        }
        public int GetOrdinal(string name)
        {
            // A name that is not an alias passes through unchanged, so both aliases and real field
            // names resolve. Example: with "ID AS CODE", GetOrdinal("code") asks the inner reader
            // for "ID".
            return DataReader.GetOrdinal(GetFieldNameByAlias(name));
        }
        public bool GetBoolean(int i)
        {
            // NULL reads as false instead of throwing.
            if (DataReader.IsDBNull(i)) return false;

            try
            {
                // The value is tried as an integer first, so 1 is true and any other integer is
                // false. When GetInt32 throws, for example on a bit column, the value is read as a
                // boolean instead.
                return DataReader.GetInt32(i) == 1;
            }
            catch
            {
                return DataReader.GetBoolean(i);
            }
        }
        public byte GetByte(int i)
        {
            return DataReader.GetByte(i);
        }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            return DataReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        }
        public char GetChar(int i)
        {
            return DataReader.GetChar(i);
        }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            return DataReader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        }
        public Guid GetGuid(int i)
        {
            return DataReader.GetGuid(i);
        }
        public short GetInt16(int i)
        {
            return DataReader.GetInt16(i);
        }
        public int GetInt32(int i)
        {
            return DataReader.GetInt32(i);
        }
        public long GetInt64(int i)
        {
            return DataReader.GetInt64(i);
        }
        public float GetFloat(int i)
        {
            return DataReader.GetFloat(i);
        }
        public double GetDouble(int i)
        {
            return DataReader.GetDouble(i);
        }
        public string GetString(int i)
        {
            // NULL reads as an empty string, so this method cannot tell NULL from ''; use IsDBNull
            // when that matters.
            return DataReader.IsDBNull(i) ? string.Empty : DataReader.GetString(i);
        }
        public decimal GetDecimal(int i)
        {
            return DataReader.GetDecimal(i);
        }
        public DateTime GetDateTime(int i)
        {
            return DataReader.GetDateTime(i);
        }
        public IDataReader GetData(int i)
        {
            return DataReader.GetData(i);
        }
        public bool IsDBNull(int i)
        {
            return DataReader.IsDBNull(i);
        }
        public int Depth => DataReader.Depth;

        /// <summary>
        /// A missing inner reader counts as closed rather than throwing.
        /// </summary>
        public bool IsClosed => (DataReader == null || DataReader.IsClosed);

        public int RecordsAffected => DataReader.RecordsAffected;

        public void Close()
        {
            DataReader.Close();
        }

        public DataTable GetSchemaTable()
        {
            return DataReader.GetSchemaTable();
        }

        public bool NextResult()
        {
            return DataReader.NextResult();
        }

        public bool Read()
        {
            return DataReader.Read();
        }

        public void Dispose()
        {
            if (DataReader != null)
                DataReader.Dispose();
        }
        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// A null reader is rejected, since every member forwards to it.
        /// </summary>
        public EvtaRiaReader(IDataReader dataReader)
        {
            if (dataReader == null)
                throw new ArgumentException("Original Data Reader could not be null");

            DataReader = dataReader;
        }

        public EvtaRiaReader(IDataReader dataReader, string selectedFields)
            : this(dataReader)
        {
            m_Aliases = TDAlias.GetAliasesList(selectedFields);
        }

        #endregion

        // add aliases for row reader
        //------------------------------------------------------------------------------
        public void SetSelectString(string value)
        {
            // Replaces any earlier alias list with one parsed from the given select text.
            m_Aliases = TDAlias.GetAliasesList(value);
        }

        // get new names (aliases) for fields
        private string GetAliasByFieldName(string fieldName)
        {
            // Each comma-separated entry is trimmed, upper-cased, has " AS " collapsed to a space,
            // and is split on spaces. Example: "id as \"Code\"" becomes ["ID", "\"CODE\""], and
            // the field name "Id" matches, giving CODE with its quotes removed. Entries without an
            // alias split into one token and are skipped, as is everything when there is no server
            // object or its select list is empty.
            if (TDCommand.ServerObject != null && TDCommand.ServerObject.SelectFields.Length > 0)
            {
                string[] fields = TDCommand.ServerObject.SelectFields.Split(',');

                foreach (string field in fields)
                {
                    string[] fieldAndAlias = field.Trim().ToUpper().Replace(" AS ", " ").Split(' ');

                    if ((fieldAndAlias.Length > 1) && (fieldAndAlias[0].ToUpper().Equals(fieldName.ToUpper())))
                        return fieldAndAlias[1].Replace("\"", "");
                }
            }
            return fieldName;
        }

        private string GetFieldNameByAlias(string alias)
        {
            if (TDCommand.ServerObject != null && TDCommand.ServerObject.SelectFields.Length > 0)
            {
                string[] fields = TDCommand.ServerObject.SelectFields.Split(',');

                foreach (string field in fields)
                {
                    string[] fieldAndAlias = field.Trim().ToUpper().Replace(" AS ", " ").Split(' ');

                    // This is the reverse of GetAliasByFieldName: the alias is compared against
                    // the second token and the first token is returned, upper-cased. For "ID AS
                    // CODE", the alias "code" yields "ID".
                    if ((fieldAndAlias.Length > 1) && (fieldAndAlias[1].ToUpper().Equals(alias.ToUpper())))
                        return fieldAndAlias[0].Replace("\"", "");
                }
            }
            return alias;
        }
    }
}
