/*
 * Wraps an IDbCommand for SQL Server and decides which SQL it runs. That SQL is either a query
 * built from a named server object found in CommonObjects.ServerObjects, or caller text rewritten
 * into T-SQL by SetCommandText. Each Execute method calls PrepareQuery unless Prepare has already
 * succeeded; the parameter collection's change event clears that flag so the next run rebuilds.
 * BuildQuery picks the SQL form from the object's type code and, for stored procedures, derives
 * output variables and argument lists from the object's parameter metadata, checking the caller's
 * input parameters against it by position and name. Failures during execution are rethrown as
 * whatever the provider's ParseErrorMessage returns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using RaldaNo.Logger;
using RaldaNo.EvtaRia.Core;

namespace RaldaNo.EvtaRia.MSSQL
{
    public class TDCommand : TDCommandBase
    {
        /// <summary>
        /// Used here only to translate execution exceptions.
        /// </summary>
        private readonly MSProvider m_Provider;
        /// <summary>
        /// Built over the command's own Parameters, so parameters added through it are the ones
        /// DbCommand sends. Its change event clears the prepared flag.
        /// </summary>
        private readonly TDParameterCollection m_ParameterCollection;
        /// <summary>
        /// Set by SetCommandText; it stays null after the first constructor. PrepareQuery reads its
        /// Name whenever DBObjectName is empty, so it must be assigned before execution in that
        /// case.
        /// </summary>
        public MSServerObject ServerObject { get; set; }

        /// <summary>
        /// Create a new command
        /// </summary>
        /// <param name="command">Command Object returns from DbProvider's CreateCommand()</param>
        public TDCommand(MSProvider provider, IDbCommand command)
        {
            m_Provider = provider;
            DbCommand = command ?? throw new ArgumentException("Original Command could not be null");

            // set CommandTimeout = 300 to fix "Timeout expired.  The timeout period elapsed 
            // prior to completion of the operation or the server is not responding."
            DbCommand.CommandTimeout = 300;

            m_ParameterCollection = new TDParameterCollection(command.Parameters);
            m_ParameterCollection.OnTDParameterCollectionChanged += OnParameterCollectionChanged; // update isPrepared to false
            CommandText = command.CommandText;
        }

        /// <summary>
        /// Create a new command
        /// </summary>
        /// <param name="command">Command Object returns from DbProvider's CreateCommand()</param>
        public TDCommand(MSProvider provider, string dbObjectName, string dbObjectOutputFields, IDbCommand command)
        {
            m_Provider = provider;
            // The name is stored upper-cased to match the upper-cased lookups in BuildQuery and
            // ExecuteScalar. A null name throws here, before the command null check.
            DBObjectName = dbObjectName.ToUpper();
            DBObjectOutputFields = dbObjectOutputFields;
            DbCommand = command ?? throw new ArgumentException("Original Command could not be null");

            // set CommandTimeout = 300 to fix "Timeout expired.  The timeout period elapsed 
            // prior to completion of the operation or the server is not responding."
            DbCommand.CommandTimeout = 300;

            m_ParameterCollection = new TDParameterCollection(DbCommand.Parameters);
            m_ParameterCollection.OnTDParameterCollectionChanged += OnParameterCollectionChanged; // update isPrepared to false
        }

        /// <summary>
        /// Allow to release the command and all resources of TDCommand object
        /// </summary>
        public override void Dispose()
        {
            // The handler is detached before Clear, so clearing the collection does not call back
            // into a command being disposed.
            if (m_ParameterCollection != null)
            {
                m_ParameterCollection.OnTDParameterCollectionChanged -= OnParameterCollectionChanged;
                m_ParameterCollection.Clear();
            }

            DbCommand.Dispose();
        }

        public override void Prepare()
        {
            try
            {
                // Prepare always builds in non-query form. A stored-procedure object prepared this
                // way then also runs as CommandType.StoredProcedure from ExecuteReader, because
                // the prepared flag skips the rebuild.
                PrepareQuery(TDCommandType.ExecuteNonQuery);
                DbCommand.Prepare();
            }
            catch (Exception ex)
            {
                m_Log.Error(ex);
                throw;
            }
            // The flag is set only after both steps succeed; on failure the error is logged and
            // rethrown with the flag unchanged.
            m_IsPrepared = true;
        }

        public override void PrepareQuery(TDCommandType commandType)
        {
            // A named object takes precedence. Otherwise the current text is passed through the
            // server object's GetSqlCommand when a name was found, which requires ServerObject to
            // be non-null.
            if (!string.IsNullOrEmpty(DBObjectName))
                BuildQuery(commandType);
            else if (!string.IsNullOrEmpty(ServerObject.Name))
                DbCommand.CommandText = ServerObject.GetSqlCommand(DbCommand.CommandText);
        }


        /// <summary>
        /// Prepare command text & parameters if this command come from SetCommandText method
        /// </summary>
        /// <param name="sql"></param>
        public override void SetCommandText(string sql)
        {
            // Commands created for a named object are rejected, because their text is always
            // regenerated by BuildQuery.
            if (!string.IsNullOrEmpty(DBObjectName))
                throw new Exception("It's not allow to change CommandText property directly. Use CreateCommand method of IDBProvider");

            // Prepare command text
            DbCommand.CommandText = sql.Trim();
            // The output field list is taken from the trimmed text before any of the rewrites
            // below.
            DBObjectOutputFields = MSServerObject.GetSelectString(DbCommand.CommandText);

            // Group 4 is the name after FROM or PROCEDURE when it starts with p_, for example
            // "select * from p_orders(1)" gives "P_ORDERS". It is upper-cased like the names used
            // for lookups in BuildQuery.
            ServerObject = new MSServerObject
            {
                Name = Utils.GetRegexResult(sql, "(?i)((from)|(procedure)) +(p_[a-zA-Z0-9_]+)", 4).ToUpper()
            };

            if (ServerObject.Name.StartsWith("P_"))
            {
                if (CommonObjects.ServerObjects == null)
                    throw new Exception("Current connection doesn't have server objects...");

                if (!CommonObjects.ServerObjects.ContainsKey(ServerObject.Name))
                    throw new Exception(ServerObject.Name + " not found in ServerObjects");

                // The looked-up object replaces the placeholder, so the reader's alias mapping
                // later uses its SelectFields.
                ServerObject = CommonObjects.ServerObjects[ServerObject.Name];

                // The rewrite starts from the caller's untrimmed sql rather than the trimmed text.
                DbCommand.CommandText = ServerObject.GetSqlCommand(sql);
            }

            // MSSQL lib. does not support GEN_ID method
            // so, build own method GEN_ID running clr from SQL...
            // Generate ID --> ExecuteScalar("SELECT dbo.GEN_ID(@seq, 1)");
            if (DbCommand.CommandText.ToUpper().Contains("GEN_ID"))
            {
                // Matches are collected before any replacement, so the inserted dbo.GEN_ID text is
                // not rewritten again in this call.
                var rg = new Regex("GEN_ID *\\(.+?\\)");
                MatchCollection matches = rg.Matches(DbCommand.CommandText);

                foreach (Match match in matches)
                {
                    // param1 is the text between the first "(" and the first ",", and param2 is
                    // the text after that comma up to ")". For example "GEN_ID(SEQ_A, 1)" becomes
                    // "dbo.GEN_ID('SEQ_A',  1)", with the sequence name quoted as a string
                    // literal.
                    string param1 = Regex.Match(match.Value, @"\((.+?),").Groups[1].Value;
                    string param2 = Regex.Match(match.Value, @",(.+?)\)").Groups[1].Value;

                    DbCommand.CommandText = DbCommand.CommandText.Replace(match.Value,
                        "dbo.GEN_ID('" + param1 + "', " + param2 + ")");
                }
            }

            // change "||" -> "+"
            DbCommand.CommandText = DbCommand.CommandText.Replace("||", "+");

            // change "FIRST" -> "TOP"
            DbCommand.CommandText = Regex.Replace(DbCommand.CommandText, @"(?i)select first", "select top");

            // change CURRENT_DATE -> GETDATE()
            DbCommand.CommandText = Regex.Replace(DbCommand.CommandText, @"(?i)current_date", "getdate()");
            // replace DATETIME field name with [DATETIME]
            DbCommand.CommandText = Regex.Replace(DbCommand.CommandText, @"(?i)([ ,])datetime([ ,])", ReplaceDatetimeField);
        }

        /// <summary>
        /// The new parameter is wrapped so it gets the "@" prefix and value normalisation. It is
        /// only returned, not added to Parameters.
        /// </summary>
        public override IDbDataParameter CreateParameter()
        {
            return new EvtaRiaParameter(DbCommand.CreateParameter());
        }

        public override SqlMapper.IDynamicParameters GetDynamicParameters()
        {
            // Name, value, DbType, direction and size are carried over for each current parameter;
            // precision and scale are not.
            var dynamicParameters = new DynamicParameters();
            foreach (IDbDataParameter parameter in DbCommand.Parameters)
                dynamicParameters.Add(parameter.ParameterName, parameter.Value, parameter.DbType, parameter.Direction, parameter.Size);
            return dynamicParameters;
        }

        protected override ITDParameterCollection GetTDParameters()
        {
            return m_ParameterCollection;
        }
        protected override IDataParameterCollection GetDataParameters()
        {
            return m_ParameterCollection.ParameterCollection;
        }

        internal void BuildQuery(TDCommandType commandType)
        {
            // CommonObjects.ServerObjects is dereferenced directly here, so it must be loaded
            // before any named object is built.
            string name = DBObjectName.ToUpper();
            if (!CommonObjects.ServerObjects.ContainsKey(name))
                throw new Exception("Server object " + DBObjectName + " is not found.");

            MSServerObject so = CommonObjects.ServerObjects[name];

            // Maps the catalogue type code: P is a procedure, T a table, IF and TF are
            // table-valued functions, and V a view.
            DBObjectTypeEnum objectType = 0;
            switch (so.Type)
            {
                case "P":
                    objectType = DBObjectTypeEnum.StoredProcedure;
                    break;
                case "T":
                    objectType = DBObjectTypeEnum.Table;
                    break;
                case "IF":
                case "TF":
                    objectType = DBObjectTypeEnum.Function;
                    break;
                case "V":
                    objectType = DBObjectTypeEnum.View;
                    break;
            }

            switch (objectType)
            {
                case DBObjectTypeEnum.StoredProcedure:
                    // In non-query form the procedure is called natively. In reader form it
                    // becomes a text batch; for example, with input @a and cursor output @r it
                    // reads "DECLARE  @r cursor;\n EXEC P_X  @a, @r OUTPUT". Any other command
                    // type leaves the text as it was.
                    if (commandType == TDCommandType.ExecuteNonQuery)
                    {
                        DbCommand.CommandType = CommandType.StoredProcedure;
                        DbCommand.CommandText = DBObjectName;
                    }
                    else if (commandType == TDCommandType.ExecuteReader)
                    {
                        DbCommand.CommandType = CommandType.Text;
                        DbCommand.CommandText = GetVariablesList(so) + " EXEC " + DBObjectName + " " + GetParametersValueList(so);
                    }

                    // Sizes, precision and scale are aligned with the metadata after either form
                    // is chosen.
                    CheckParametersCorrectness(so);
                    break;

                case DBObjectTypeEnum.Function:
                    // Example with no output fields: "SELECT * FROM F_X(@a, @b)".
                    DbCommand.CommandText = "SELECT " +
                                            (string.IsNullOrWhiteSpace(DBObjectOutputFields) ? "*" : DBObjectOutputFields) +
                                            " FROM " + DBObjectName + "(" + GetParametersValueList(so) + ")";
                    break;

                case DBObjectTypeEnum.Table:
                case DBObjectTypeEnum.View:
                    // Tables and views are selected from like functions, without an argument list.
                    DbCommand.CommandText = "SELECT " +
                                            (string.IsNullOrWhiteSpace(DBObjectOutputFields) ? "*" : DBObjectOutputFields) +
                                            " FROM " + DBObjectName;
                    break;

                default:
                    // Scalar functions, with type code FN, are called through the dbo schema, for
                    // example "SELECT [dbo].F_X(@a)".
                    if(so.Type == "FN")
                        DbCommand.CommandText = "SELECT [dbo]." + DBObjectName + "(" + GetParametersValueList(so) + ")";
                    break;
            }
        }

        public override int ExecuteNonQuery()
        {
            try
            {
                // Unprepared commands are rebuilt on every call, so the text is regenerated each
                // time; GetVariablesList adds each output parameter only once.
                if (!m_IsPrepared)
                    PrepareQuery(TDCommandType.ExecuteNonQuery);
                return DbCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Every exception, including lookup and parameter-check errors raised while
                // building, goes through the provider's translation.
                throw m_Provider.ParseErrorMessage("ExecuteNonQuery", ex);
            }
        }

        public override IDataReader ExecuteReader()
        {
            try
            {
                if (!m_IsPrepared)
                    PrepareQuery(TDCommandType.ExecuteReader);
                // The reader gets the output field list as its select string and a back-reference
                // to this command for alias lookup.
                return new EvtaRiaReader(DbCommand.ExecuteReader(), DBObjectOutputFields) { TDCommand = this };
            }
            catch (Exception ex)
            {
                throw m_Provider.ParseErrorMessage("ExecuteNonQuery", ex);
            }
        }

        public override IDataReader ExecuteReader(CommandBehavior behavior)
        {
            try
            {
                if (!m_IsPrepared)
                    PrepareQuery(TDCommandType.ExecuteReader);
                return new EvtaRiaReader(DbCommand.ExecuteReader(behavior), DBObjectOutputFields) { TDCommand = this };
            }
            catch (Exception ex)
            {
                throw m_Provider.ParseErrorMessage("ExecuteNonQuery", ex);
            }
        }

        public override object ExecuteScalar()
        {
            try
            {
                // Procedures are rejected before building, so only tables, views and functions
                // reach PrepareQuery from here.
                if (DBObjectName != null)
                {
                    string name = DBObjectName.ToUpper();
                    if (!CommonObjects.ServerObjects.ContainsKey(name))
                        throw new Exception("Server object " + DBObjectName + " is not found.");

                    MSServerObject so = CommonObjects.ServerObjects[name];
                    if (so.Type == "P")
                        throw new Exception("Cannot use ExecuteScalar for Stored Procedure.");
                }

                if (!m_IsPrepared)
                    PrepareQuery(TDCommandType.ExecuteReader);

                // When any parameter has Output direction, the first such parameter's value
                // replaces the scalar result. InputOutput and ReturnValue parameters are not
                // considered, and every parameter must be a SqlParameter for the loop's cast.
                object value = DbCommand.ExecuteScalar();

                // đọc giá trị trả về từ các tham số
                foreach (SqlParameter parameter in DbCommand.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.Output)
                    {
                        value = parameter.Value;
                        break;
                    }
                }

                return value;
            }
            catch (Exception ex)
            {
                throw m_Provider.ParseErrorMessage("ExecuteScalar", ex);
            }
        }

        #region Private Methods

        private void OnParameterCollectionChanged()
        {
            // Any change to the parameters forces the next execution to rebuild the query text.
            m_IsPrepared = false;
        }

        /// <summary>
        /// Matches exact upper-case type names only; any other string, lower case included, falls
        /// back to VarChar.
        /// </summary>
        private SqlDbType GetSqlDbTypeFromString(string type)
        {
            switch (type)
            {
                case "BIGINT":
                    return SqlDbType.BigInt;
                case "BINARY":
                    return SqlDbType.Binary;
                case "BIT":
                    return SqlDbType.Bit;
                case "CHAR":
                    return SqlDbType.Char;
                case "DATE":
                    return SqlDbType.Date;
                case "DATETIME":
                    return SqlDbType.DateTime;
                case "DATETIME2":
                    return SqlDbType.DateTime2;
                case "DATETIMEOFFSET":
                    return SqlDbType.DateTimeOffset;
                case "DECIMAL":
                    return SqlDbType.Decimal;
                case "FLOAT":
                    return SqlDbType.Float;
                case "IMAGE":
                    return SqlDbType.Image;
                case "INT":
                    return SqlDbType.Int;
                case "MONEY":
                    return SqlDbType.Money;
                case "NCHAR":
                    return SqlDbType.NChar;
                case "NTEXT":
                    return SqlDbType.NText;
                case "NVARCHAR":
                    return SqlDbType.NVarChar;
                case "REAL":
                    return SqlDbType.Real;
                case "SMALLDATETIME":
                    return SqlDbType.SmallDateTime;
                case "SMALLINT":
                    return SqlDbType.SmallInt;
                case "SMALLMONEY":
                    return SqlDbType.SmallMoney;
                case "TEXT":
                    return SqlDbType.Text;
                case "TIME":
                    return SqlDbType.Time;
                case "TIMESTAMP":
                    return SqlDbType.Timestamp;
                case "TINYINT":
                    return SqlDbType.TinyInt;
                case "UNIQUEIDENTIFIER":
                    return SqlDbType.UniqueIdentifier;
                case "VARBINARY":
                    return SqlDbType.VarBinary;
                case "VARCHAR":
                    return SqlDbType.VarChar;
                default:
                    return SqlDbType.VarChar;
            }
        }

        /// <summary>
        /// Cursor outputs are declared as T-SQL variables in the batch. Other outputs become Output
        /// SqlParameters typed and sized from the metadata and added to the command if no parameter
        /// of that name exists yet. The method returns an empty string when there are no cursors,
        /// and DbCommand must be a SqlCommand.
        /// </summary>
        private string GetVariablesList(MSServerObject serverObject)
        {
            var variableList = new StringBuilder();
            try
            {
                foreach (ServerObjectParameter soParameter in serverObject.Parameters)
                    if (soParameter.IsOutput)
                    {
                        if (soParameter.IsCursor)
                            variableList.Append(", " + soParameter.Name + " cursor");
                        else if (!((SqlCommand)DbCommand).Parameters.Contains(soParameter.Name))
                        {
                            // Added once, so repeated builds on one command keep one output
                            // parameter.
                            var newParameter = ((SqlCommand)DbCommand).Parameters.Add(soParameter.Name,
                                GetSqlDbTypeFromString(soParameter.Type));
                            newParameter.Size = soParameter.Length;
                            newParameter.Direction = ParameterDirection.Output;
                        }
                    }

                if (variableList.Length > 0)
                {
                    // Removes only the leading comma, leaving a space after DECLARE.
                    variableList.Remove(0, 1);
                    return string.Format("DECLARE {0};\n", variableList);
                }
                else
                    return string.Empty;
            }
            catch (Exception ex)
            {
                m_Log.Fatal("GetVariablesList", ex);
                throw;
            }
        }

        /// <summary>
        /// Only parameters with Input direction are counted, and their number must equal the
        /// metadata's input count. Each input parameter with Id n must then sit at index n-1 of the
        /// command's parameters and carry the same name, ignoring case. All name mismatches are
        /// collected before a single exception is thrown.
        /// </summary>
        private string GetParametersValueList(MSServerObject serverObject)
        {
            var incompatibleParameters = new StringBuilder();
            try
            {
                // đếm số tham số trong object
                var parameterCount = 0;
                foreach (SqlParameter parameter in DbCommand.Parameters)
                    if (parameter.Direction == ParameterDirection.Input)
                        parameterCount++;

                // kiểm tra số lượng tham số
                if (serverObject.InputParametersCount != parameterCount)
                    throw new Exception(
                        $"Count parameters for [{DBObjectName}] not equal to original [{serverObject.InputParametersCount}!={parameterCount}]");

                var sbAddParameter = new StringBuilder();
                foreach (ServerObjectParameter soParameter in serverObject.InputParameters)
                {
                    // Ids are 1-based, so parameter 1 is expected at index 0. Output parameters
                    // added by GetVariablesList are appended after the inputs.
                    var parameter = (IDataParameter)DbCommand.Parameters[soParameter.Id - 1];
                    if (
                        !parameter.ParameterName.Equals(soParameter.Name, StringComparison.InvariantCultureIgnoreCase))
                        incompatibleParameters.AppendFormat(
                            "Found incompatible parameter [{0}: <{1}> != <{2}>] in [{3}]\\n",
                            soParameter.Id, parameter.ParameterName, soParameter.Name, DBObjectName);

                    sbAddParameter.Append(", ");
                    sbAddParameter.Append(parameter.ParameterName);
                }

                if (incompatibleParameters.Length > 0)
                    throw new Exception(incompatibleParameters.ToString());

                // Every named output parameter, cursor or not, is passed as an OUTPUT argument
                // after the inputs.
                foreach (ServerObjectParameter soParameter in serverObject.Parameters)
                    if (soParameter.IsOutput && !string.IsNullOrWhiteSpace(soParameter.Name))
                        sbAddParameter.Append(", " + soParameter.Name + " OUTPUT");

                // Drops the leading comma and leaves a leading space; an empty list stays empty,
                // which gives "NAME()" for functions.
                if (sbAddParameter.Length > 0)
                    sbAddParameter.Remove(0, 1);

                return sbAddParameter.ToString();
            }
            catch (Exception ex)
            {
                // The log entry carries any collected mismatches, and the exception is rethrown
                // unchanged.
                m_Log.Fatal($"GetParametersList\n{incompatibleParameters}", ex);
                throw;
            }
        }

        /// <summary>
        /// Only command parameters whose names appear in the metadata and whose DbType is String,
        /// AnsiString or Decimal are adjusted. Example: NVARCHAR(50) gets Size 50, NVARCHAR(MAX)
        /// with length -1 gets int.MaxValue, and DECIMAL(18,2) gets scale and precision but keeps
        /// its size.
        /// </summary>
        private void CheckParametersCorrectness(MSServerObject serverObject)
        {
            foreach (ServerObjectParameter soParameter in serverObject.Parameters)
            {
                // Metadata parameters that the caller did not add are skipped.
                int index = DbCommand.Parameters.IndexOf(soParameter.Name);
                if (index < 0)
                    continue;

                var sqlParameter = (SqlParameter)DbCommand.Parameters[index];
                if (sqlParameter == null)
                    continue;

                if (sqlParameter.DbType != DbType.String
                    && sqlParameter.DbType != DbType.AnsiString
                    && sqlParameter.DbType != DbType.Decimal)
                    continue;

                sqlParameter.Scale = soParameter.Scale;
                sqlParameter.Precision = soParameter.Precision;
                if (soParameter.Scale == 0 && soParameter.Precision == 0)
                    sqlParameter.Size = soParameter.Length == -1 ? int.MaxValue : soParameter.Length;

                // TEXT parameters always get the largest size, whatever their precision or scale.
                if (soParameter.Type == "TEXT")
                    sqlParameter.Size = int.MaxValue;
            }
        }

        #endregion

        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Match evaluator for SetCommandText's datetime rewrite: the delimiters are kept, so "
        /// datetime," becomes " [DATETIME],".
        /// </summary>
        internal static string ReplaceDatetimeField(Match m)
        {
            return m.Groups[1].Value + "[DATETIME]" + m.Groups[2].Value;
        }

        /// <summary>
        /// Same shape for DESCRIPTION: ",description " becomes ",[DESCRIPTION] ".
        /// </summary>
        internal static string ReplaceDescriptionField(Match m)
        {
            return m.Groups[1].Value + "[DESCRIPTION]" + m.Groups[2].Value;
        }
    }
}
