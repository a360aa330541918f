/*
 * Gathers SQL Server parameters behind the provider-neutral parameter interface. Each public Add
 * overload builds a SqlParameter, wraps it in an EvtaRiaParameter and passes it to the protected
 * Add. That method stores it through the base collection and then raises
 * OnTDParameterCollectionChanged. The static FromDBType and ToDBType convert between the neutral
 * DBType enum and SqlDbType values carried as int, which the typed overloads cast back to
 * SqlDbType.
 */
using System.Data.SqlClient;
using RaldaNo.EvtaRia.Core;
using System;
using System.Data;

namespace RaldaNo.EvtaRia.MSSQL
{
    public class TDParameterCollection : TDParameterCollectionA {
        /// <summary>
        /// Raised with no arguments after each attempt to add a parameter through the protected
        /// Add, so listeners must re-read the collection to see what changed.
        /// </summary>
        public event TDParameterCollectionChangedDelegate OnTDParameterCollectionChanged;

        public TDParameterCollection(IDataParameterCollection dataParameterCollection) : base(dataParameterCollection) { }

        public override ITDDataParameter Add(string parameterName, DBType dbType) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType))));
        }

        public override ITDDataParameter Add(string parameterName, object value) {
            // No type is given here, so SqlParameter infers the SQL type from the runtime type of
            // value.
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, value)));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, object value) {
            // A null value is stored as DBNull.Value so the parameter is sent as SQL NULL; the
            // other typed overloads leave Value unset.
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType)) { Value = value ?? DBNull.Value }));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, int size) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType), size)));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, int size, string sourceColumn) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType), size, sourceColumn)));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value) {
            throw new NotImplementedException("Sorry, this method was not implemented yet");
        }

        public override void Add(ITDCommand cmd) { throw new NotImplementedException(); }

        /// <summary>
        /// Every public Add overload passes through here. The finally block fires the change event
        /// even when base.Add throws, and the null-conditional call skips it when nobody has
        /// subscribed.
        /// </summary>
        protected override ITDDataParameter Add(ITDDataParameter evtaRiaParameter) {
            try {
                return base.Add(evtaRiaParameter);
            } finally {
                this.OnTDParameterCollectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Unlisted DBType values fall back to VarChar, so every input yields a SqlDbType. The
        /// mapping is not one-to-one: both integer and int32 give Int.
        /// </summary>
        public static int FromDBType(DBType type) {
            switch (type) {
                case DBType.xml: return (int)SqlDbType.Xml;
                case DBType.blob: return (int)SqlDbType.Image;
                case DBType.binary: return (int)SqlDbType.Binary;
                case DBType.bit: return (int)SqlDbType.Bit;
                case DBType.char_: return (int)SqlDbType.Char;
                case DBType.cursor: return (int)SqlDbType.Date;
                case DBType.datetime: return (int)SqlDbType.DateTime;
                case DBType.decimal_: return (int)SqlDbType.Decimal;
                case DBType.float_: return (int)SqlDbType.Float;
                case DBType.guid: return (int)SqlDbType.UniqueIdentifier;
                case DBType.integer: return (int)SqlDbType.Int;
                case DBType.int32: return (int)SqlDbType.Int;
                case DBType.money: return (int)SqlDbType.Money;
                case DBType.nchar: return (int)SqlDbType.NChar;
                case DBType.ntext: return (int)SqlDbType.NText;
                case DBType.varbinary: return (int)SqlDbType.VarBinary;
                case DBType.varchar: return (int)SqlDbType.VarChar;
                default: return (int)SqlDbType.VarChar;
            }
        }
        /// <summary>
        /// Reverse lookup over the same pairs. Int maps back only to integer, so a parameter added
        /// as int32 reads back as integer. A SqlDbType not listed, such as NVarChar, comes back as
        /// object_.
        /// </summary>
        public static DBType ToDBType(int type) {
            switch (type) {
                case (int)SqlDbType.Xml: return DBType.xml;
                case (int)SqlDbType.Image: return DBType.blob;
                case (int)SqlDbType.Binary: return DBType.binary;
                case (int)SqlDbType.Bit: return DBType.bit;
                case (int)SqlDbType.Char: return DBType.char_;
                case (int)SqlDbType.Date: return DBType.cursor;
                case (int)SqlDbType.DateTime: return DBType.datetime;
                case (int)SqlDbType.Decimal: return DBType.decimal_;
                case (int)SqlDbType.Float: return DBType.float_;
                case (int)SqlDbType.UniqueIdentifier: return DBType.guid;
                case (int)SqlDbType.Int: return DBType.integer;
                case (int)SqlDbType.Money: return DBType.money;
                case (int)SqlDbType.NChar: return DBType.nchar;
                case (int)SqlDbType.NText: return DBType.ntext;
                case (int)SqlDbType.VarBinary: return DBType.varbinary;
                case (int)SqlDbType.VarChar: return DBType.varchar;
                default: return DBType.object_;
            }
        }
    }
}
