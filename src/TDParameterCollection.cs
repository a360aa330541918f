using System.Data.SqlClient;
using RaldaNo.EvtaRia.Core;
using System;
using System.Data;

namespace RaldaNo.EvtaRia.MSSQL
{
    public class TDParameterCollection : TDParameterCollectionA {
        public event TDParameterCollectionChangedDelegate OnTDParameterCollectionChanged;

        public TDParameterCollection(IDataParameterCollection dataParameterCollection) : base(dataParameterCollection) { }

        public override ITDDataParameter Add(string parameterName, DBType dbType) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType))));
        }

        public override ITDDataParameter Add(string parameterName, object value) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, value)));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, object value) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType)) { Value = value ?? DBNull.Value }));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, int size) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType), size)));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, int size, System.String sourceColumn) {
            return Add(new EvtaRiaParameter(new SqlParameter(parameterName, (SqlDbType)FromDBType(dbType), size, sourceColumn)));
        }

        public override ITDDataParameter Add(string parameterName, DBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value) {
            throw new NotImplementedException("Sorry, this method was not implemented yet");
        }

        public override void Add(ITDCommand cmd) { throw new NotImplementedException(); }

        protected override ITDDataParameter Add(ITDDataParameter evtaRiaParameter) {
            try {
                return base.Add(evtaRiaParameter);
            } finally {
                this.OnTDParameterCollectionChanged?.Invoke();
            }
        }

        public static int FromDBType(DBType type) {
            switch (type) {
                case DBType.xml: return 25;
                case DBType.blob: return 7;
                case DBType.binary: return 1;
                case DBType.bit: return 2;
                case DBType.char_: return 3;
                case DBType.cursor: return 31;
                case DBType.datetime: return 4;
                case DBType.decimal_: return 5;
                case DBType.float_: return 6;
                case DBType.guid: return 14;
                case DBType.integer: return 8;
                case DBType.int32: return 8;
                case DBType.money: return 9;
                case DBType.nchar: return 10;
                case DBType.ntext: return 11;
                case DBType.varbinary: return 21;
                case DBType.varchar: return 22;
                default: return 22;
            }
        }
        public static DBType ToDBType(int type) {
            switch (type) {
                case 25: return DBType.xml;
                case 7: return DBType.blob;
                case 1: return DBType.binary;
                case 2: return DBType.bit;
                case 3: return DBType.char_;
                case 31: return DBType.cursor;
                case 4: return DBType.datetime;
                case 5: return DBType.decimal_;
                case 6: return DBType.float_;
                case 14: return DBType.guid;
                case 8: return DBType.integer;
                case 9: return DBType.money;
                case 10: return DBType.nchar;
                case 11: return DBType.ntext;
                case 21: return DBType.varbinary;
                case 22: return DBType.varchar;
                default: return DBType.object_;
            }
        }
    }
}
