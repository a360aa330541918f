/*
 * Wraps an IDbDataParameter, forwarding each property to it while normalising the name and the
 * value on the way in. The constructor prefixes "@" to a name that lacks it. The Value setter
 * turns null into DBNull, DateTime.MinValue into SqlDateTime.MinValue for DateTime parameters, and
 * blank text into DBNull for the four string types. Both checks read DbType, so DbType has to be
 * set before Value; changing it later does not revisit the stored value.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using RaldaNo.EvtaRia.Core;

namespace RaldaNo.EvtaRia.MSSQL
{
    public class EvtaRiaParameter : ITDDataParameter
    {
        public IDbDataParameter DataParameter { get; private set; }

        #region Methods

        public DbType DbType
        {
            get => DataParameter.DbType;
            set => DataParameter.DbType = value;
        }

        public ParameterDirection Direction
        {
            get => DataParameter.Direction;
            set => DataParameter.Direction = value;
        }

        public bool IsNullable => DataParameter.IsNullable;

        public string ParameterName
        {
            get => DataParameter.ParameterName;
            set => DataParameter.ParameterName = value;
        }

        public string SourceColumn
        {
            get => DataParameter.SourceColumn;
            set => DataParameter.SourceColumn = value;
        }

        public DataRowVersion SourceVersion
        {
            get => DataParameter.SourceVersion;
            set => DataParameter.SourceVersion = value;
        }

        public object Value
        {
            get => DataParameter.Value;
            set
            {
                // Null is turned into DBNull first, so the checks below never see a null
                // reference.
                DataParameter.Value = value ?? DBNull.Value;

                if (DbType == DbType.DateTime)
                {
                    // DateTime.MinValue lies below the SQL Server datetime range, which starts in
                    // 1753, so it is replaced by the smallest value that type accepts.
                    if (DataParameter.Value is DateTime date && date == DateTime.MinValue)
                    {
                        DataParameter.Value = SqlDateTime.MinValue;
                    }
                }
                // Example with DbType.String: "   " trims to empty and is sent as NULL, while "a "
                // is kept as is, untrimmed.
                if ((DbType == DbType.AnsiString || DbType == DbType.AnsiStringFixedLength || DbType == DbType.String || DbType == DbType.StringFixedLength)
                    && (DataParameter.Value == DBNull.Value || string.IsNullOrEmpty(DataParameter.Value.ToString().Trim())))
                {
                    DataParameter.Value = DBNull.Value;
                }
            }
        }

        public byte Precision
        {
            get => DataParameter.Precision;
            set => DataParameter.Precision = value;
        }

        public byte Scale
        {
            get => DataParameter.Scale;
            set => DataParameter.Scale = value;
        }

        public int Size
        {
            get => DataParameter.Size;
            set => DataParameter.Size = value;
        }

        #endregion

        #region Constructor/Destructor

        public EvtaRiaParameter(IDbDataParameter dataParameter)
        {
            if (dataParameter == null)
                throw new ArgumentException("Original Data Parameter could not be null");

            // This renames the caller's own parameter object: "id" becomes "@id", and "@id" is
            // left unchanged. A null ParameterName throws here.
            if (!dataParameter.ParameterName.StartsWith("@"))
                dataParameter.ParameterName = "@" + dataParameter.ParameterName;

            DataParameter = dataParameter;
        }

        /// <summary>
        /// The inner parameter is disposed only when it implements IDisposable; otherwise nothing
        /// happens.
        /// </summary>
        public void Dispose()
        {
            (DataParameter as IDisposable)?.Dispose();
        }
        #endregion
    }
}
