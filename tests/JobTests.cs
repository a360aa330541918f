/*
 * Drives each public job of MSProvider end to end against the server held by StandInFixture, which
 * xUnit creates once for this class and hands to the constructor. Tests share that fixture's
 * tables, so rows they write use their own ID ranges (31 to 34, 41, 71, 91), and reads check only
 * the fixed ITEMS rows apple, pear and plum with IDs 1 to 3. Most tests open their own connection
 * through the fixture and build commands with the provider. The Column helper drains a reader so a
 * single column can be compared. Object metadata the provider loaded when its ConnectionString was
 * set lives in the static CommonObjects.ServerObjects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dapper;
using RaldaNo.EvtaRia.Core;
using Xunit;

namespace RaldaNo.EvtaRia.MSSQL.Tests
{
    /// <summary>
    /// One test for each job of the provider, run through the SQL Server stand-in.
    /// </summary>
    public class JobTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture m_StandIn;
        private readonly MSProvider m_Provider;

        public JobTests(StandInFixture standIn)
        {
            m_StandIn = standIn;
            // The fixture's provider already has its ConnectionString set, so commands and
            // transactions made without a connection can still reach the server.
            m_Provider = standIn.Provider;
        }

        /// <summary>
        /// Reads every remaining row and keeps the value at ordinal from each, in row order. It
        /// disposes the reader, so pass a freshly executed one and do not use it afterwards.
        /// </summary>
        private static List<object> Column(IDataReader reader, int ordinal)
        {
            var values = new List<object>();
            using (reader)
                while (reader.Read())
                    values.Add(reader.GetValue(ordinal));
            return values;
        }

        [Fact]
        public void ConnectionStringIsBuiltFromTheBuilder()
        {
            // A separate provider, so editing its builder leaves the fixture's provider alone; its
            // ConnectionString is expected to follow the builder's properties.
            var provider = new MSProvider("built");
            var builder = provider.ConnectionStringBuilder;
            builder.DataSource = "127.0.0.1";
            // The fixture's server listens on the port it reports, so the builder takes that port
            // rather than DefaultPort.
            builder.Port = m_StandIn.Server.Port;
            builder.Database = "built";
            builder.UserID = "sa";
            builder.Password = "sa";
            builder.Pooling = true;
            builder.MinPoolSize = 0;
            builder.MaxPoolSize = 5;
            builder.ConnectionTimeOut = 5;

            // Opening on the built string and finding Database equal to built shows that the
            // builder's settings reached the connection string.
            using (IDbConnection connection = provider.CreateConnection(provider.ConnectionString))
            {
                connection.Open();
                Assert.Equal("built", connection.Database);
            }
            // DefaultPort stays 1433 even though Port was set to the server's port.
            Assert.Equal(1433, builder.DefaultPort);
            Assert.IsType<SqlConnection>(provider.CreateConnection());
        }

        [Fact]
        public void SettingTheConnectionStringLoadsTheServerObjects()
        {
            // CommonObjects.ServerObjects is static and was filled when the fixture set the
            // provider's ConnectionString. Its keys are the object names from StandInFixture's
            // Setup.
            var procedure = CommonObjects.ServerObjects["P_ITEMS"];
            Assert.Equal("P", procedure.Type);
            // Each entry is rendered as name/type/isOutput. @MINID is the only input, while @TOTAL
            // and the CURSOR VARYING OUTPUT argument come back as outputs, with the cursor typed
            // CURSOR.
            Assert.Equal(new[] { "@MINID/INT/False", "@TOTAL/INT/True", "@RESULTCURSOR/CURSOR/True" },
                procedure.Parameters.Select(p => $"{p.Name}/{p.Type}/{p.IsOutput}"));
            Assert.True(procedure.Parameters[2].IsCursor);
            // P_DOUBLE declares one argument, yet its list holds two entries, with ids 0 and 1.
            Assert.Equal(new[] { 0, 1 }, CommonObjects.ServerObjects["P_DOUBLE"].Parameters.Select(p => p.Id));
            // The function that returns TABLE is typed IF, and the view is typed V.
            Assert.Equal("IF", CommonObjects.ServerObjects["P_TF"].Type);
            Assert.Equal("V", CommonObjects.ServerObjects["V_ITEMS"].Type);
        }

        [Fact]
        public void TransactionsCommitRollBackAndDispose()
        {
            // Four transactions end in different ways, and the counts at the bottom show which
            // inserts survived.
            using (var transaction = m_Provider.BeginTransaction())
            {
                m_Provider.CreateCommand("INSERT INTO NOTES (ID, NOTE) VALUES (31, 'committed')", transaction).ExecuteNonQuery();
                transaction.Commit();
            }
            // The overloads taking 5 are expected to commit and roll back like the plain one.
            using (var transaction = m_Provider.BeginTransaction(5))
            {
                m_Provider.CreateCommand("INSERT INTO NOTES (ID, NOTE) VALUES (32, 'rolled back')", transaction).ExecuteNonQuery();
                transaction.Rollback();
            }
            // This one is disposed without Commit, so row 33 must not survive.
            using (var transaction = m_Provider.BeginTransaction(default(TransactionType), 5))
                m_Provider.CreateCommand("INSERT INTO NOTES (ID, NOTE) VALUES (33, 'disposed')", transaction).ExecuteNonQuery();
            using (var transaction = m_Provider.BeginTransaction(default(TransactionType)))
            {
                // A by-name command on the view counts all 3 ITEMS rows inside the transaction.
                Assert.Equal(3, m_Provider.CreateCommand("V_ITEMS", "COUNT(*)", transaction).ExecuteScalar());
                // The wrapper exposes its connection and its underlying transaction, so a command
                // built from the two joins the same transaction.
                m_Provider.CreateCommand("INSERT INTO NOTES (ID, NOTE) VALUES (34, 'committed')", transaction.Connection, transaction.Transaction).ExecuteNonQuery();
                transaction.Commit();
            }

            // Rows 31 and 34 were committed, 32 was rolled back and 33 was dropped on dispose.
            // That leaves 2 rows marked committed, and they are the only 2 in the range.
            Assert.Equal(2L, Convert.ToInt64(m_StandIn.Execute("SELECT COUNT(*) FROM NOTES WHERE ID IN (31, 32, 33, 34) AND NOTE = 'committed'")));
            Assert.Equal(2L, Convert.ToInt64(m_StandIn.Execute("SELECT COUNT(*) FROM NOTES WHERE ID BETWEEN 31 AND 34")));
        }

        [Fact]
        public void PlainSqlIsRewrittenForSqlServer()
        {
            // Each command uses FIRST, ||, CURRENT_DATE or GEN_ID and is rewritten before it
            // reaches the server; RulesTests pins the exact rewritten text.
            using (var connection = m_StandIn.Open())
            {
                // FIRST 1 becomes TOP 1 and || becomes +. The first ID above 1 belongs to pear, so
                // the result is pear!.
                Assert.Equal("pear!", m_Provider.CreateCommand("SELECT FIRST 1 NAME || '!' FROM ITEMS WHERE ID > 1 ORDER BY ID", connection).ExecuteScalar());
                // The column named datetime is sent bracketed, and row 1 was inserted with
                // 2024-01-02 03:04:05.
                Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), Column(m_Provider.CreateCommand("SELECT ID, datetime FROM ITEMS WHERE ID = 1", connection).ExecuteReader(), 1).Single());
                // CURRENT_DATE is rewritten to getdate(), so the result is a DateTime.
                Assert.IsType<DateTime>(m_Provider.CreateCommand("SELECT CURRENT_DATE", connection).ExecuteScalar());
                // GEN_ID is sent as dbo.GEN_ID with the name quoted, and the counter advances by
                // the step: a first call with step 1 returns 1, then step 5 returns 6. No other
                // test in this class uses ITEMS_SEQ.
                Assert.Equal(1L, Convert.ToInt64(m_Provider.CreateCommand("SELECT GEN_ID(ITEMS_SEQ, 1)", connection).ExecuteScalar()));
                Assert.Equal(6L, Convert.ToInt64(m_Provider.CreateCommand("SELECT GEN_ID(ITEMS_SEQ, 5)", connection).ExecuteScalar()));
                // A null transaction is accepted, and the rewritten 'a' + 'b' stores ab.
                Assert.Equal(1, m_Provider.CreateCommand("INSERT INTO NOTES (ID, NOTE) VALUES (41, 'a' || 'b')", connection, null).ExecuteNonQuery());
                Assert.Equal("ab", m_Provider.CreateCommand("SELECT NOTE FROM NOTES WHERE ID = 41", connection).ExecuteScalar());
            }
        }

        [Fact]
        public void SelectFromAProcedureReadsColumnsByTheirAliases()
        {
            using (var connection = m_StandIn.Open())
            {
                // A select from procedure P_ITEMS(2) is turned into an EXEC. The reader then
                // exposes the first column under the alias X, although the procedure names it ID.
                using (var reader = m_Provider.CreateCommand("SELECT ID AS X, NAME FROM P_ITEMS(2)", connection).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("X", reader.GetName(0));
                    Assert.Equal(0, reader.GetOrdinal("X"));
                    Assert.Equal(2, reader["X"]);
                    Assert.Equal("pear", reader["NAME"]);
                }
                // P_ALL is written without parentheses; the rewrite appends () and the function
                // returns all three IDs.
                Assert.Equal(new object[] { 1, 2, 3 }, Column(m_Provider.CreateCommand("SELECT ID FROM P_ALL", connection).ExecuteReader(), 0));
                // P_RANGE's first argument is the output @FOUND, so the two given values go to
                // @MINID and @MAXID. IDs 2 to 3 give pear and plum.
                Assert.Equal(new object[] { "pear", "plum" }, Column(m_Provider.CreateCommand("SELECT ID, NAME FROM P_RANGE(2, 3)", connection).ExecuteReader(), 1));
            }
        }

        [Fact]
        public void ObjectsAreCalledByName()
        {
            using (var connection = m_StandIn.Open())
            {
                // A by-name command with an empty field list runs the procedure itself, and the
                // output @TOTAL has to be added by hand.
                var procedure = m_Provider.CreateCommand("P_ITEMS", "", connection);
                m_Provider.FillParameters(procedure, "@MINID", 2);
                procedure.Parameters.Add("@TOTAL", DBType.integer).Direction = ParameterDirection.Output;
                procedure.ExecuteNonQuery();
                // GetParameter accepts the name with or without @. Two rows have ID of 2 or more.
                Assert.Equal(2, m_Provider.GetParameter(procedure, "TOTAL").Value);
                // The same command runs again as a reader and returns the procedure's rows.
                Assert.Equal(new object[] { "pear", "plum" }, Column(procedure.ExecuteReader(), 1));

                // The object name is found regardless of case. Only @MINID is filled here, yet
                // afterwards an @TOTAL parameter exists holding 1, the count for ID of 3 or more.
                var reader = m_Provider.CreateCommand("p_items", "ID, NAME", connection);
                m_Provider.FillParameters(reader, "@MINID", 3);
                Assert.Equal(new object[] { "plum" }, Column(reader.ExecuteReader(), 1));
                // A second run of the same command must return the same row.
                Assert.Equal(new object[] { "plum" }, Column(reader.ExecuteReader(), 1));
                Assert.Equal(1, m_Provider.GetParameter(reader, "@TOTAL").Value);

                // A table function given one field returns a scalar from its first row: plum, the
                // only row with ID of 3 or more.
                var tableFunction = m_Provider.CreateCommand("P_TF", "NAME", connection);
                m_Provider.FillParameters(tableFunction, "@MINID", 3);
                Assert.Equal("plum", tableFunction.ExecuteScalar());

                // A scalar function called by name returns its value directly: 21 * 2 = 42.
                var scalarFunction = m_Provider.CreateCommand("P_DOUBLE", "", connection);
                m_Provider.FillParameters(scalarFunction, "@A", 21);
                Assert.Equal(42, scalarFunction.ExecuteScalar());

                Assert.Equal(new object[] { "apple", "pear", "plum" }, Column(m_Provider.CreateCommand("V_ITEMS", "NAME", connection).ExecuteReader(), 0));
            }
        }

        [Fact]
        public void TypedParametersAreSentByTheirRules()
        {
            using (var connection = m_StandIn.Open())
            {
                var insert = m_Provider.CreateCommand("INSERT INTO NOTES (ID, NOTE, WRITTEN, AMOUNT) VALUES (@ID, @NOTE, @WRITTEN, @AMOUNT)", connection);
                // Arguments are read as name,value pairs or name,DBType,value triples. The reads
                // below confirm two rules: the blank varchar is stored as NULL, and
                // DateTime.MinValue is stored as SqlDateTime.MinValue, 1753-01-01.
                m_Provider.FillParameters(insert, "@ID", 71, "@NOTE", DBType.varchar, "  ", "@WRITTEN", DBType.datetime, DateTime.MinValue, "@AMOUNT", DBType.money, 12.34m);
                Assert.Equal(1, insert.ExecuteNonQuery());

                using (var reader = m_Provider.CreateCommand("SELECT NOTE, WRITTEN, AMOUNT FROM NOTES WHERE ID = 71", connection).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.True(reader.IsDBNull(0));
                    Assert.Equal(new DateTime(1753, 1, 1), reader.GetDateTime(1));
                    Assert.Equal(12.34m, reader.GetDecimal(2));
                }
            }
        }

        [Fact]
        public void PreparedCommandsRunAgain()
        {
            using (var connection = m_StandIn.Open())
            {
                var procedure = m_Provider.CreateCommand("P_ITEMS", "", connection);
                m_Provider.FillParameters(procedure, "@MINID", 1);
                procedure.Parameters.Add("@TOTAL", DBType.integer).Direction = ParameterDirection.Output;
                // Prepare runs before the first execution; @TOTAL becomes 3 because every ID is 1
                // or more.
                procedure.Prepare();
                procedure.ExecuteNonQuery();
                Assert.Equal(3, m_Provider.GetParameter(procedure, "@TOTAL").Value);

                var select = m_Provider.CreateCommand("SELECT NAME FROM ITEMS WHERE ID = @ID", connection);
                // A typed triple, so @ID keeps its integer type when only its value changes after
                // Prepare.
                m_Provider.FillParameters(select, "@ID", DBType.integer, 1);
                select.Prepare();
                Assert.Equal("apple", select.ExecuteScalar());
                // Changing the value and running again must give plum without preparing anew.
                m_Provider.GetParameter(select, "ID").Value = 3;
                Assert.Equal("plum", select.ExecuteScalar());
            }
        }

        [Fact]
        public void AdaptersFillAndUpdate()
        {
            using (var connection = m_StandIn.Open())
            {
                var function = m_Provider.CreateCommand("P_TF", "ID, NAME", connection);
                m_Provider.FillParameters(function, "@MINID", 2);
                var adapter = m_Provider.CreateDataAdapter(function);
                // A forced collection runs before filling. The local function is not used again,
                // so the fill passes only if the adapter itself keeps what it needs reachable.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Two rows have ID of 2 or more, and both Fill and the FillDataTable extension
                // count them.
                Assert.Equal(2, adapter.Fill(new DataSet()));
                Assert.Equal(2, adapter.FillDataTable(new DataTable()).Rows.Count);
                // The adapter reports the parameter that was filled on the command.
                Assert.Equal("@MINID", adapter.GetFillParameters().Single().ParameterName);

                // A procedure select with an extra CURRENT_TIMESTAMP column.
                var stampedCommand = m_Provider.CreateCommand("SELECT ID, CURRENT_TIMESTAMP FROM P_ITEMS(2)", connection);
                var stamped = m_Provider.FillDataTable("stamped", stampedCommand);
                // The second FillDataTable appends to the table the first one created: 2 + 2 = 4
                // rows.
                m_Provider.FillDataTable(stamped, stampedCommand);
                Assert.Equal(4, stamped.Rows.Count);
                // The column keeps the name CURRENT_TIMESTAMP and holds a DateTime.
                Assert.IsType<DateTime>(stamped.Rows[0]["CURRENT_TIMESTAMP"]);

                var table = new DataTable();
                m_Provider.FillDataTable(table, m_Provider.CreateCommand("V_ITEMS", "ID", connection));
                Assert.Equal(3, table.Rows.Count);

                // An adapter made without a command takes a plain SqlCommand assigned afterwards.
                var empty = m_Provider.CreateDataAdapter();
                empty.SelectCommand = new SqlCommand("SELECT NAME FROM ITEMS WHERE ID = 2", connection);
                Assert.Equal("pear", empty.FillDataTable(new DataTable()).Rows[0][0]);

                var schema = new DataSet();
                // This adapter is built from SQL text and a connection string. FillSchema with
                // SchemaType.Source reads only the column shapes.
                m_Provider.CreateDataAdapter("SELECT ID, NAME FROM ITEMS", m_StandIn.ConnectionString).FillSchema(schema, SchemaType.Source);
                Assert.Equal(new[] { "ID", "NAME" }, schema.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));

                var notes = m_Provider.CreateDataAdapter("SELECT ID, NOTE FROM NOTES WHERE ID = 91", connection);
                notes.InsertCommand = new SqlCommand("INSERT INTO NOTES (ID, NOTE) VALUES (@ID, @NOTE)", connection);
                ((SqlCommand)notes.InsertCommand).Parameters.Add("@ID", SqlDbType.Int, 4, "ID");
                ((SqlCommand)notes.InsertCommand).Parameters.Add("@NOTE", SqlDbType.VarChar, 50, "NOTE");
                var data = new DataSet();
                // No note has ID 91 yet, so Fill returns 0 but still builds the table's columns,
                // which Rows.Add relies on.
                Assert.Equal(0, notes.Fill(data));
                data.Tables[0].Rows.Add(91, "added");
                // Update sends the added row through InsertCommand, whose parameters take their
                // values from the ID and NOTE source columns.
                Assert.Equal(1, notes.Update(data));
                Assert.Equal("added", m_StandIn.Execute("SELECT NOTE FROM NOTES WHERE ID = 91"));
            }
        }

        [Fact]
        public void SchemaListsTablesAndColumns()
        {
            // Schema column names come from the provider's properties, and the Tables list is
            // expected to include the view as well as the table.
            var tables = m_Provider.GetSchema("Tables").Rows.Cast<DataRow>().Select(r => r[m_Provider.SchemaTableNameField]);
            Assert.Contains("ITEMS", tables);
            Assert.Contains("V_ITEMS", tables);

            // The restriction array puts ITEMS third, the table-name slot of SqlClient's Columns
            // collection.
            var name = m_Provider.GetSchema("Columns", new[] { null, null, "ITEMS" }).Rows.Cast<DataRow>()
                .Single(r => (string)r[m_Provider.SchemaColumnNameField] == "NAME");
            // NAME was created as NVARCHAR(50) without NOT NULL, hence nvarchar, 50 and YES.
            Assert.Equal("nvarchar", name[m_Provider.SchemaColumnDataTypeField]);
            Assert.Equal(50, Convert.ToInt32(name[m_Provider.SchemaColumnSizeField]));
            Assert.Equal("YES", name[m_Provider.SchemaIsNullableField]);
        }

        [Fact]
        public void ErrorsAreParsedDescribedAndLogged()
        {
            // Trace.Listeners is process-wide, so the listener is removed in finally even when an
            // assertion fails.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                using (var connection = m_StandIn.Open())
                {
                    var command = m_Provider.CreateCommand("SELECT * FROM MISSING WHERE ID = @ID", connection);
                    m_Provider.FillParameters(command, "@ID", 5);
                    // A command on the missing table must raise TDDBException, which keeps the
                    // SqlClient exception as InnerException.
                    var error = Assert.IsType<TDDBException>(Record.Exception(() => command.ExecuteNonQuery()));
                    Assert.Equal("208", error.Code);
                    Assert.Equal((int)OutputDataExceptionTypeEnum.DatabaseError, error.Type);
                    Assert.False(error.AllowRetry);
                    // GetErrorCode gives the inner exception's number but -1 for the wrapper
                    // itself.
                    Assert.Equal(-2146232060, m_Provider.GetErrorCode(error.InnerException));
                    Assert.Equal(-1, m_Provider.GetErrorCode(error));
                    // Passing a TDDBException back in returns the same instance.
                    Assert.Same(error, m_Provider.GetDBException(error));
                    Assert.False(m_Provider.AllowRetryExecuteCommand(error));

                    var commandError = new CommandError();
                    // FillCommandError records the command text followed by each parameter as name
                    // = value on a new line, and prefixes the message with the given stage name.
                    m_Provider.FillCommandError(commandError, "Reading", command, error);
                    Assert.Equal("SELECT * FROM MISSING WHERE ID = @ID\n@ID = 5", commandError.Command);
                    Assert.Equal("Reading: " + error.Message, commandError.Message);
                    Assert.Equal("208", commandError.Code);

                    // P_TF needs @MINID, so calling it with no parameters must throw and leave a
                    // trace line naming GetParametersList; the log is checked after flushing.
                    var noInputs = m_Provider.CreateCommand("P_TF", "", connection);
                    Assert.ThrowsAny<Exception>(() => noInputs.ExecuteReader());
                }
                listener.Flush();
                Assert.Contains("GetParametersList", log.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void ReadersConvertAndKnowTheirAliases()
        {
            // The reader is cast to EvtaRiaReader to reach its alias list. The select uses AS, a
            // bare alias and a column with no alias.
            using (var connection = m_StandIn.Open())
            using (var reader = (EvtaRiaReader)m_Provider.CreateCommand("SELECT ACTIVE, RANK AS R, CODE C FROM ITEMS ORDER BY ID", connection).ExecuteReader())
            {
                var read = new List<string>();
                while (reader.Read())
                    read.Add($"{reader.GetBoolean(0)}/{reader.GetBoolean(1)}/{reader.GetString(2)}");
                Assert.Equal(new[] { "True/True/A", "False/False/B", "True/False/" }, read);
                Assert.Equal(new[] { "ACTIVE", "R", "C" }, reader.Aliases.Select(a => a.Alias));
                // SetSelectString replaces the alias list with one parsed from the new text.
                reader.SetSelectString("NAME AS N");
                Assert.Equal("NAME/N", reader.Aliases.Single().Field + "/" + reader.Aliases.Single().Alias);
            }
        }

        [Fact]
        public void QueryBuilderSelectsFromTablesFunctionsAndProcedures()
        {
            var builder = new TDQueryBuilder();
            using (var connection = m_StandIn.Open())
            {
                // With the number 1, only pear comes back, though both pear and plum match ID > 1.
                var table = builder.GetSelectCommand(m_Provider, "ID, NAME", "ITEMS", "WHERE ID > 1 ORDER BY ID", DBObjectTypeEnum.Table, 1, null);
                table.Connection = connection;
                Assert.Equal(new object[] { "pear" }, Column(table.ExecuteReader(), 1));

                // For a function, the clause is its argument list: 2 gives pear and plum.
                var function = builder.GetSelectCommand(m_Provider, "NAME", "P_TF", "2", DBObjectTypeEnum.table_valued_function, 0, null);
                function.Connection = connection;
                Assert.Equal(new object[] { "pear", "plum" }, Column(function.ExecuteReader(), 0));
            }
            using (var transaction = m_Provider.BeginTransaction())
            {
                // This command gets no connection and is expected to run on the transaction's. The
                // clause passes 3 and NULL, and plum is the only row with ID of 3 or more.
                var procedure = builder.GetSelectCommand(m_Provider, "ID, NAME", "P_ITEMS", "3, NULL", DBObjectTypeEnum.stored_procedure, 0, transaction);
                Assert.Equal(new object[] { "plum" }, Column(procedure.ExecuteReader(), 1));
                transaction.Commit();
            }
        }

        [Fact]
        public void DapperRunsWithTheCommandsParameters()
        {
            using (var connection = m_StandIn.Open())
            {
                var command = m_Provider.CreateCommand("SELECT NAME FROM ITEMS WHERE ID = @ID", connection);
                m_Provider.FillParameters(command, "@ID", 2);
                // Dapper gets the command text and the parameters converted by
                // GetDynamicParameters, so @ID 2 selects pear.
                Assert.Equal("pear", connection.QuerySingle<string>(command.CommandText, command.GetDynamicParameters()));
            }
        }

        [Fact]
        public void ClearAllPoolsDropsPooledConnections()
        {
            // The fixture's connection string sets no Pooling option, so SqlClient pools by
            // default. A second open is expected to reuse the same connection, as seen in
            // ClientConnectionId.
            Guid pooled;
            using (var connection = m_StandIn.Open())
                pooled = connection.ClientConnectionId;
            using (var connection = m_StandIn.Open())
                Assert.Equal(pooled, connection.ClientConnectionId);

            // After ClearAllPools, the next open must start a new connection.
            m_Provider.ClearAllPools();

            using (var connection = m_StandIn.Open())
                Assert.NotEqual(pooled, connection.ClientConnectionId);
        }
    }
}
