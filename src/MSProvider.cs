/*
 * Implements the provider for SQL Server over SqlClient. It creates connections, transactions,
 * commands, adapters and parameters, and it maps SqlException numbers to a TDDBException that
 * carries a retry flag and an error kind. The connection string is cached; until one is set, it is
 * built from an MSConnectionStringBuilder created on first use. Setting ConnectionString while
 * UseServerObjects is true immediately opens a transaction and reloads procedures, functions and
 * views, with their parameters, into CommonObjects.ServerObjects, so the server must be reachable
 * at that moment.
 */
using RaldaNo.Logger;
using RaldaNo.EvtaRia.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace RaldaNo.EvtaRia.MSSQL
{
  public class MSProvider : IDBProvider
  {
    /// <summary>
    /// Once filled, later builder changes are not seen unless an empty value is set again.
    /// </summary>
    private string m_ConnectionString;
    private MSConnectionStringBuilder m_ConnectionStringBuilder;

    public string Name { get; }

    /// <summary>
    /// Column names used to read metadata from the DataTables that GetSchema returns.
    /// </summary>
    public string SchemaTableNameField
    {
      get { return "TABLE_NAME"; }
    }

    public string SchemaColumnNameField
    {
      get { return "COLUMN_NAME"; }
    }

    public string SchemaColumnDataTypeField
    {
      get { return "DATA_TYPE"; }
    }

    public string SchemaColumnSizeField
    {
      get { return "CHARACTER_MAXIMUM_LENGTH"; }
    }

    public string SchemaIsNullableField
    {
      get { return "IS_NULLABLE"; }
    }

    public string SchemaNumericPrecisionField
    {
      get { return "NUMERIC_PRECISION"; }
    }

    public string SchemaNumericScaleField
    {
      get { return "NUMERIC_SCALE"; }
    }

    public string HandledExceptions { get; set; }

    public int CommandTimeout { get; set; }

    public string ConnectionString
    {
      // Builds the string from the builder only when it is null or empty, then caches the result.
      get
      {
        if (string.IsNullOrEmpty(m_ConnectionString))
          m_ConnectionString = ConnectionStringBuilder.ToString();
        return m_ConnectionString;
      }
      set
      {
        // The value is stored first because ReadDBObjects connects through the getter; a failed
        // load is logged and rethrown from this setter.
        m_ConnectionString = value;
        if (UseServerObjects)
          ReadDBObjects();
      }
    }

    public IDBConnectionStringBuilder ConnectionStringBuilder
    {
      get { return m_ConnectionStringBuilder ?? (m_ConnectionStringBuilder = new MSConnectionStringBuilder()); }
    }

    /// <summary>
    /// Defaults to true, so set it to false before setting ConnectionString to skip loading the
    /// object cache.
    /// </summary>
    public bool UseServerObjects { get; set; } = true;

    public MSProvider(string name)
    {
      Name = name;
    }

    #region IDBProvider Members

    public IDbConnection CreateConnection()
    {
      return new SqlConnection();
    }

    public IDbConnection CreateConnection(string connectionString)
    {
      return new SqlConnection(connectionString);
    }

    /// <summary>
    /// Both overloads that take a transaction type ignore it.
    /// </summary>
    public ITDTransaction BeginTransaction(TransactionType transactionType)
    {
      return BeginTransaction();
    }

    public ITDTransaction BeginTransaction(TransactionType transactionType, int connectionTimeout)
    {
      return BeginTransaction(connectionTimeout);
    }

    /// <summary>
    /// Each transaction opens its own connection, which stays open after this returns and is
    /// reached through the transaction's Connection.
    /// </summary>
    public ITDTransaction BeginTransaction()
    {
      SqlConnection conn = new SqlConnection(ConnectionString);
      conn.Open();

      return new TDTransaction(conn.BeginTransaction());
    }

    public ITDTransaction BeginTransaction(int connectionTimeout)
    {
      // Connects where BeginTransaction() does, with the given connect timeout for this one
      // connection.
      SqlConnection conn = new SqlConnection(new SqlConnectionStringBuilder(ConnectionString) { ConnectTimeout = connectionTimeout }.ConnectionString);
      conn.Open();

      return new TDTransaction(conn.BeginTransaction());
    }

    public ITDTransaction BeginTransaction(TransactionType transactionType, string userName, string password,
      string role = null, bool pooling = false)
    {
      throw new NotImplementedException();
    }

    public ITDCommand CreateCommand(string cmdText)
    {
      return new TDCommand(this, new SqlCommand(cmdText));
    }

    public ITDCommand CreateCommand(string cmdText, IDbConnection connection)
    {
      return new TDCommand(this, new SqlCommand(cmdText, (SqlConnection)connection));
    }

    public ITDCommand CreateCommand(string cmdText, IDbConnection connection, IDbTransaction transaction)
    {
      return new TDCommand(this, new SqlCommand(cmdText, (SqlConnection)connection, (SqlTransaction)transaction));
    }

    /// <summary>
    /// Takes the connection and SqlTransaction from the given transaction; objects that are not
    /// from SqlClient fail the casts.
    /// </summary>
    public ITDCommand CreateCommand(string cmdText, ITDTransaction transaction)
    {
      return new TDCommand(this, new SqlCommand(cmdText, (SqlConnection)transaction.Connection, (SqlTransaction)transaction.Transaction));
    }

    /// <summary>
    /// The SqlCommand starts with empty text, and the object name and output fields are passed to
    /// TDCommand along with it.
    /// </summary>
    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields)
    {
      return new TDCommand(this, dbObjectName, dbOutputFields, new SqlCommand(string.Empty));
    }

    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection)
    {
      return new TDCommand(this, dbObjectName, dbOutputFields, new SqlCommand(string.Empty, (SqlConnection)connection));
    }

    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection, IDbTransaction transaction)
    {
      return new TDCommand(this, dbObjectName, dbOutputFields, new SqlCommand(string.Empty, (SqlConnection)connection, (SqlTransaction)transaction));
    }

    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, ITDTransaction transaction)
    {
      return new TDCommand(this, dbObjectName, dbOutputFields, new SqlCommand(string.Empty, (SqlConnection)transaction.Connection, (SqlTransaction)transaction.Transaction));
    }

    public void FillParameters(ITDCommand command, params object[] parameters)
    {
      // Existing parameters are removed first, so a null array leaves the command with none.
      command.Parameters.Clear();
      if (parameters == null)
        return;

      int indexer = 0;
      // A lone trailing name is skipped, but a trailing name and DBType with no value reads past
      // the end and throws IndexOutOfRangeException.
      while (indexer < parameters.Length - 1)
      {
        object par = parameters[indexer + 1];

        // specified datatype
        if (par is DBType)
        {
          indexer += 3;
          command.Parameters.Add((string)parameters[indexer - 3], (DBType)par).Value = parameters[indexer - 1];
        }
        else
        {
          indexer += 2;

          command.Parameters.Add((string)parameters[indexer - 2], parameters[indexer - 1]);
        }
      }
    }

    public ITDDataAdapter CreateDataAdapter()
    {
      return new EvtaRiaAdapter(this, new SqlDataAdapter());
    }

    /// <summary>
    /// The command must be a TDCommand or the cast throws.
    /// </summary>
    public ITDDataAdapter CreateDataAdapter(ITDCommand command)
    {
      return new EvtaRiaAdapter(this, new SqlDataAdapter((SqlCommand)command.DbCommand)) { TDCommand = (TDCommand)command };
    }

    public ITDDataAdapter CreateDataAdapter(string cmdText, IDbConnection connection)
    {
      return new EvtaRiaAdapter(this, new SqlDataAdapter(cmdText, (SqlConnection)connection));
    }

    public ITDDataAdapter CreateDataAdapter(string cmdText, string connectionString)
    {
      return new EvtaRiaAdapter(this, new SqlDataAdapter(cmdText, connectionString));
    }

    public DataTable FillDataTable(string tableName, ITDCommand command)
    {
      DataTable table = new DataTable(tableName);
      FillDataTable(table, command);
      return table;
    }

    /// <summary>
    /// Only the adapter is disposed; the command and its connection are left as they were.
    /// </summary>
    public void FillDataTable(DataTable table, ITDCommand cmd)
    {
      using (SqlDataAdapter da = new SqlDataAdapter((SqlCommand)cmd.DbCommand))
      {
        EvtaRiaAdapter adapter = new EvtaRiaAdapter(this, da) { TDCommand = (TDCommand)cmd };
        adapter.FillDataTable(table);
      }
    }

    /// <summary>
    /// Each call opens and disposes its own connection; the returned table does not depend on it.
    /// </summary>
    public DataTable GetSchema(string collectionName)
    {
      using (SqlConnection connection = new SqlConnection(ConnectionString))
      {
        connection.Open();
        return connection.GetSchema(collectionName);
      }
    }

    public DataTable GetSchema(string collectionName, string[] restrictions)
    {
      using (SqlConnection connection = new SqlConnection(ConnectionString))
      {
        connection.Open();
        return connection.GetSchema(collectionName, restrictions);
      }
    }

    /// <summary>
    /// DBType is mapped by TDParameterCollection.FromDBType and then cast to SqlDbType.
    /// </summary>
    public ITDDataParameter CreateParameter(string name, DBType type)
    {
      return new EvtaRiaParameter(new SqlParameter(name, (SqlDbType)TDParameterCollection.FromDBType(type)));
    }

    public ITDDataParameter CreateParameter(string name, DBType type, int size)
    {
      return new EvtaRiaParameter(new SqlParameter(name, (SqlDbType)TDParameterCollection.FromDBType(type), size));
    }

    /// <summary>
    /// Unlike the typed overloads, a null value is passed on as given and is not turned into
    /// DBNull.Value.
    /// </summary>
    public ITDDataParameter CreateParameterWithValue(string name, object value)
    {
      return new EvtaRiaParameter(new SqlParameter(name, value));
    }

    public ITDDataParameter CreateParameterWithValue(string name, DBType type, object value)
    {
      // Null becomes DBNull.Value so the parameter is sent as SQL NULL.
      return new EvtaRiaParameter(new SqlParameter(name, (SqlDbType)TDParameterCollection.FromDBType(type)))
      {
        Value = value ?? DBNull.Value,
      };
    }

    public ITDDataParameter CreateParameterWithValue(string name, DBType type, int size, object value)
    {
      return new EvtaRiaParameter(new SqlParameter(name, (SqlDbType)TDParameterCollection.FromDBType(type), size))
      {
        Value = value ?? DBNull.Value,
      };
    }

    public object PrepareParameterValue(object value)
    {
      return value ?? DBNull.Value;
    }

    public IDataParameter GetParameter(ITDCommand command, string name)
    {
      if (!name.StartsWith("@"))
        name = "@" + name;
      return command.Parameters[name];
    }

    public void ChangeUserPassword(string userId, string password)
    {
      throw new NotImplementedException("ChangeUserPassword method is not implemented yet.");
    }

    /// <summary>
    /// Shared by all instances; ReadDBObjects logs a failed load here as fatal.
    /// </summary>
    private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

    #endregion

    /// <summary>
    /// Clears the shared map before reading, so during a load or after a failure it is empty or
    /// only partly filled. Objects with the same name in different schemas share one key, so only
    /// one of them is kept.
    /// </summary>
    private void ReadDBObjects()
    {
      CommonObjects.ServerObjects.Clear();
      var trans = BeginTransaction();

      try
      {
        var serverObjectsById = new Dictionary<int, MSServerObject>();
        // Type codes: FN scalar function, FS CLR scalar function, P procedure, TF table-valued
        // function, V view, IF inline table-valued function.
        SqlCommand cmd = new SqlCommand("SELECT OBJECT_ID, NAME, [TYPE] FROM SYS.OBJECTS WHERE [TYPE] IN ('FN', 'FS', 'P', 'TF', 'V', 'IF')", (SqlConnection)trans.Connection, (SqlTransaction)trans.Transaction);
        using (SqlDataReader rs = cmd.ExecuteReader())
        {
          var objectIdPos = rs.GetOrdinal("OBJECT_ID");
          var namePos = rs.GetOrdinal("NAME");
          var typePos = rs.GetOrdinal("TYPE");
          while (rs.Read())
          {
            var serverObject = new MSServerObject
            {
              ObjectId = rs.GetInt32(objectIdPos),
              Name = rs.GetString(namePos)?.ToUpper().Trim() ?? "",
              Type = rs.GetString(typePos)?.ToUpper().Trim() ?? ""
            };
            serverObjectsById[serverObject.ObjectId] = serverObject;
            CommonObjects.ServerObjects[serverObject.Name] = serverObject;
          }
        }

        // Rows are ordered by object and then by parameter id, so each object's parameters arrive
        // together and in declaration order, which GetSqlCommand needs to match arguments by
        // position. A scalar function's return value arrives as parameter 0 marked as output.
        cmd.CommandText =
              @"SELECT SP.OBJECT_ID, SP.PARAMETER_ID, SP.NAME, SP.MAX_LENGTH, SP.SCALE, SP.PRECISION, SP.IS_CURSOR_REF, SP.IS_OUTPUT, t.NAME as TYPE_NAME
                        FROM SYS.OBJECTS SO 
                       INNER JOIN SYS.PARAMETERS SP ON SO.OBJECT_ID = SP.OBJECT_ID 
                       INNER JOIN SYS.TYPES T ON SP.SYSTEM_TYPE_ID = T.USER_TYPE_ID
                       WHERE SO.[TYPE] IN ('FN', 'FS', 'P', 'TF', 'V', 'IF') ORDER BY SO.OBJECT_ID, SP.PARAMETER_ID";

        // Changes only when the object id changes, so each object is looked up once.
        MSServerObject currentObject = null;
        using (SqlDataReader rs = cmd.ExecuteReader())
        {
          var objectIdPos = rs.GetOrdinal("OBJECT_ID");
          var idPos = rs.GetOrdinal("PARAMETER_ID");
          var namePos = rs.GetOrdinal("NAME");
          var typeNamePos = rs.GetOrdinal("TYPE_NAME");
          var maxLengthPos = rs.GetOrdinal("MAX_LENGTH");
          var scalePos = rs.GetOrdinal("SCALE");
          var precisionPos = rs.GetOrdinal("PRECISION");
          var isCursorRefPos = rs.GetOrdinal("IS_CURSOR_REF");
          var isOutputPos = rs.GetOrdinal("IS_OUTPUT");
          while (rs.Read())
          {
            // MAX_LENGTH counts bytes and is -1 for max types, so an nvarchar(10) parameter reads
            // 20.
            var serverObjectParameter = new ServerObjectParameter
            {
              RefServerObject = rs.GetInt32(objectIdPos),
              Id = rs.GetInt32(idPos),
              Name = rs.GetString(namePos)?.ToUpper().Trim() ?? "",
              Type = rs.GetString(typeNamePos)?.ToUpper().Trim() ?? "",
              Length = rs.GetInt16(maxLengthPos),
              Scale = rs.GetByte(scalePos),
              Precision = rs.GetByte(precisionPos),
              IsCursor = rs.GetBoolean(isCursorRefPos),
              IsOutput = rs.GetBoolean(isOutputPos)
            };
            // Rows whose id is missing from the first read leave currentObject null and are
            // dropped.
            if (currentObject == null || currentObject.ObjectId != serverObjectParameter.RefServerObject)
              currentObject = serverObjectsById.ContainsKey(serverObjectParameter.RefServerObject) ? serverObjectsById[serverObjectParameter.RefServerObject] : null;
            currentObject?.Parameters.Add(serverObjectParameter);
          }
        }

        trans.Commit();
      }
      catch (Exception ex)
      {
        m_Log.Fatal("Could not ReadDBObjects", ex);
        // Rollback comes before the rethrow; Commit and Rollback both close the connection opened
        // for this transaction.
        trans.Rollback();
        throw;
      }
    }

    /// <summary>
    /// Empties every SqlClient pool in the process, not just the pools this provider uses.
    /// </summary>
    public void ClearAllPools()
    {
      SqlConnection.ClearAllPools();
    }

    /// <summary>
    /// This is the HRESULT, not the server error number that ParseErrorMessage uses; any other
    /// exception gives -1.
    /// </summary>
    public int GetErrorCode(Exception ex)
    {
      var sqlEx = ex as SqlException;
      return sqlEx?.ErrorCode ?? -1;
    }

    public Exception GetDBException(Exception ex)
    {
      return ex;
    }

    /// <summary>
    /// Returns false for every exception; for SQL errors the retry flag travels in the
    /// TDDBException from ParseErrorMessage.
    /// </summary>
    public bool AllowRetryExecuteCommand(Exception ex)
    {
      return false;
    }

    /// <summary>
    /// Uses the TDDBException's message, type and code, or else the plain message, type 0 and an
    /// empty code. With exMessage "Save failed" and message "Timeout" the text is "Save failed:
    /// Timeout"; with combineMessages false or exMessage empty it is just "Timeout".
    /// </summary>
    public void FillCommandError(CommandError cmdError, string exMessage, IDbCommand cmd, Exception ex, bool combineMessages = true)
    {
      if (cmdError == null)
        return;
      TDDBException tdEx = ex as TDDBException;
      string exMsg = tdEx?.Message ?? ex.Message;

      int typeErr = tdEx?.Type ?? 0;
      string codeErr = tdEx?.Code ?? "";

      cmdError.SetError(DBManager.BuildCommandError(cmd), combineMessages && !string.IsNullOrEmpty(exMessage)
              ? exMessage + ": " + exMsg : exMsg, ex, typeErr, codeErr);
    }

    /// <summary>
    /// Anything other than a SqlException is returned unchanged.
    /// </summary>
    public Exception ParseErrorMessage(string messageHeader, Exception ex)
    {
      var sqlEx = ex as SqlException;
      if (sqlEx != null)
      {
        // The command may be run again after a timeout (-2), a network error (11), a deadlock
        // (1205) or the Azure resource-limit errors 10928 and 10929.
        bool allowRetry;
        switch (sqlEx.Number)
        {
          case -2:
          case 11:
          case 1205: // Deadlock
          case 10928:
          case 10929:
            allowRetry = true;
            break;
          default:
            allowRetry = false;
            break;
        }

        // The code is the error number as text. Numbers from 50000 up come from RAISERROR or THROW
        // in user code, so a plain-message RAISERROR (50000) is a UserError while a deadlock
        // (1205) is a DatabaseError.
        return new TDDBException(sqlEx, allowRetry, $"{sqlEx.Number}", sqlEx.Message, sqlEx.Number < 50000 ? OutputDataExceptionTypeEnum.DatabaseError : OutputDataExceptionTypeEnum.UserError);
      }
      else
        return ex;
    }
  }
}
