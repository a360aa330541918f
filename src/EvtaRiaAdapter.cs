/*
 * Wraps an IDbDataAdapter so that fills and updates run through a TDCommand, which can rebuild its
 * SQL from a named server object before the inner adapter executes it. Most properties forward
 * straight to the inner adapter. Setting SelectCommand also wraps the new command in a fresh
 * TDCommand, and the constructor does the same for a select command already present. Fill,
 * FillDataTable and Update rebuild the query when TDCommand has a DBObjectName and then delegate.
 * FillDataTable also appends a timestamp column when the server object's select list asks for one.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using RaldaNo.EvtaRia.Core;

namespace RaldaNo.EvtaRia.MSSQL
{
    public class EvtaRiaAdapter : ITDDataAdapter
    {
        /// <summary>
        /// Provider handed to every TDCommand this adapter creates, so their execution errors are
        /// translated by the same provider.
        /// </summary>
        private readonly MSProvider m_Provider;
        public IDbDataAdapter DbDataAdapter { get; private set; }

        #region Properties

        /// <summary>
        /// Its DbCommand is installed as the inner adapter's select command on every fill. It stays
        /// null until a select command exists or it is assigned directly, and Fill, FillDataTable
        /// and Update dereference it.
        /// </summary>
        public TDCommand TDCommand { get; set; }

        public MissingMappingAction MissingMappingAction
        {
            get => DbDataAdapter.MissingMappingAction;
            set => DbDataAdapter.MissingMappingAction = value;
        }

        public MissingSchemaAction MissingSchemaAction
        {
            get => DbDataAdapter.MissingSchemaAction;
            set => DbDataAdapter.MissingSchemaAction = value;
        }

        public ITableMappingCollection TableMappings => DbDataAdapter.TableMappings;

        public IDbCommand SelectCommand
        {
            get => DbDataAdapter.SelectCommand;
            set
            {
                DbDataAdapter.SelectCommand = value;
                // The previous TDCommand is discarded along with its DBObjectName and
                // ServerObject, because the new wrapper is built from the command alone.
                TDCommand = new TDCommand(m_Provider, value);
            }
        }

        public IDbCommand InsertCommand
        {
            get => DbDataAdapter.InsertCommand;
            set => DbDataAdapter.InsertCommand = value;
        }

        public IDbCommand UpdateCommand
        {
            get => DbDataAdapter.UpdateCommand;
            set => DbDataAdapter.UpdateCommand = value;
        }

        public IDbCommand DeleteCommand
        {
            get => DbDataAdapter.DeleteCommand;
            set => DbDataAdapter.DeleteCommand = value;
        }

        #endregion

        #region Methods

        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType)
        {
            return DbDataAdapter.FillSchema(dataSet, schemaType);
        }
        public int Fill(DataSet dataSet)
        {
            // The inner select command is reset on each call, so a select command assigned
            // directly on the inner adapter is replaced by the wrapped one.
            DbDataAdapter.SelectCommand = TDCommand.DbCommand;
            // The query is built in reader form, so a stored-procedure object runs as a text batch
            // with EXEC and declared output variables rather than as CommandType.StoredProcedure.
            if (!string.IsNullOrEmpty(TDCommand.DBObjectName))
                TDCommand.BuildQuery(TDCommandType.ExecuteReader);
            return DbDataAdapter.Fill(dataSet);
        }
        public DataTable FillDataTable(DataTable table)
        {
            // The fill just below casts the inner adapter to SqlDataAdapter, so this method only
            // works when the adapter passed to the constructor is one.
            DbDataAdapter.SelectCommand = TDCommand.DbCommand;

            if (!string.IsNullOrEmpty(TDCommand.DBObjectName))
                TDCommand.BuildQuery(TDCommandType.ExecuteReader);

            ((SqlDataAdapter) DbDataAdapter).Fill(table);

            // After the fill, each select-list entry that equals CURRENT_TIMESTAMP, ignoring case
            // and surrounding spaces, becomes a DateTime column holding the local time on every
            // row. An entry such as "CURRENT_TIMESTAMP AS TS" does not match.
            if (TDCommand.ServerObject != null && TDCommand.ServerObject.SelectFields.Length > 0)
            {
                string[] fields = TDCommand.ServerObject.SelectFields.Split(',');

                foreach (string field in fields)
                    switch (field.Trim().ToUpper())
                    {
                        case "CURRENT_TIMESTAMP":
                        {
                            // The trimmed entry keeps its original casing as the column name, so "
                            // current_timestamp" yields a column named "current_timestamp".
                            AddColumn(table, field.Trim(), typeof(DateTime), DateTime.Now);
                            break;
                        }
                    }
            }
            return table;
        }

        /// <summary>
        /// Add new column to all rows in dataTable
        /// </summary>
        /// <param name="table">DataTable</param>
        /// <param name="columnName">Name of column</param>
        /// <param name="columnType">Type of column: typeof(DateTime), typeof(string)...</param>
        /// <param name="value">Value should be match type of column</param>
        private static void AddColumn(DataTable table, string columnName, Type columnType, object value)
        {
            // When the name is already present, the new DataColumn is never added, and the
            // existing column keeps its own type, which the value must convert to.
            var column = new DataColumn(columnName) {DataType = columnType};
            // A column of that name, from an earlier fill, is filled again.
            if (!table.Columns.Contains(columnName))
                table.Columns.Add(column);
            foreach (DataRow row in table.Rows)
                row[columnName] = value;
        }

        public IDataParameter[] GetFillParameters()
        {
            return DbDataAdapter.GetFillParameters();
        }

        public int Update(DataSet dataSet)
        {
            // The rebuild changes TDCommand.DbCommand in non-query form; the inner adapter's
            // Update then runs with whatever insert, update and delete commands it holds.
            if (!string.IsNullOrEmpty(TDCommand.DBObjectName))
                TDCommand.BuildQuery(TDCommandType.ExecuteNonQuery);

            return DbDataAdapter.Update(dataSet);
        }

        #endregion

        #region Constructor/Destructor

        public EvtaRiaAdapter(MSProvider provider, IDbDataAdapter dbDataAdapter)
        {
            // Rejected at once because every property and method forwards to this adapter; the
            // provider is only stored and may be null here.
            DbDataAdapter = dbDataAdapter ?? throw new ArgumentException("Original Data Adapter could not be null");
            m_Provider = provider;

            // Without an existing select command, TDCommand stays null until SelectCommand or
            // TDCommand is assigned.
            if (DbDataAdapter.SelectCommand != null)
                TDCommand = new TDCommand(m_Provider, DbDataAdapter.SelectCommand);
        }

        #endregion
    }
}
