/*
 * Checks each rule MSProvider applies, against the server of this class's own StandInFixture. The
 * rules covered are the SQL rewrites, refusal of bad object calls, parameter packing and value
 * normalising, the DBType to SqlDbType map, error classing and alias parsing. Most checks only
 * build commands and inspect CommandText or parameters, while the error test runs commands on an
 * opened connection. The assembly attribute here turns off parallel runs for the whole test
 * assembly. Test classes share static CommonObjects, Trace.Listeners and the connection pools, so
 * they must not run at once.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using RaldaNo.EvtaRia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaNo.EvtaRia.MSSQL.Tests
{
    /// <summary>
    /// The rules the jobs rest on: rewrites, errors, parameter values and type mapping.
    /// </summary>
    public class RulesTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture m_StandIn;
        private readonly MSProvider m_Provider;

        public RulesTests(StandInFixture standIn)
        {
            m_StandIn = standIn;
            m_Provider = standIn.Provider;
        }

        /// <summary>
        /// Each pair is input SQL and the CommandText the provider must produce. A procedure select
        /// declares the procedure's outputs and passes them as OUTPUT after the given inputs. A
        /// function named without parentheses gets () and an upper-case name, while one that has
        /// them is left untouched.
        /// </summary>
        [Theory]
        [InlineData("SELECT GEN_ID(SEQ, 1) FROM ITEMS", "SELECT dbo.GEN_ID('SEQ',  1) FROM ITEMS")]
        [InlineData("SELECT NAME || 'x' FROM ITEMS", "SELECT NAME + 'x' FROM ITEMS")]
        [InlineData("select first 1 NAME FROM ITEMS", "select top 1 NAME FROM ITEMS")]
        [InlineData("SELECT CURRENT_DATE", "SELECT getdate()")]
        [InlineData("SELECT ID, datetime FROM ITEMS", "SELECT ID, [DATETIME] FROM ITEMS")]
        [InlineData("SELECT * FROM P_ITEMS(1)", "DECLARE @RESULTCURSOR CURSOR;\nDECLARE @TOTAL INT;\nEXEC P_ITEMS 1, @TOTAL OUTPUT, @RESULTCURSOR OUTPUT")]
        [InlineData("SELECT * FROM p_all", "SELECT * FROM P_ALL()")]
        [InlineData("select * from p_all()", "select * from p_all()")]
        public void OlderSqlIsRewritten(string sql, string rewritten)
        {
            // CreateCommand with text only, and no connection, is enough to see the rewrite.
            Assert.Equal(rewritten, m_Provider.CreateCommand(sql).CommandText);
        }

        [Fact]
        public void ObjectCommandsRejectWrongCalls()
        {
            // P_ITEMS takes one input, so two is wrong; P_RANGE takes two inputs, because @FOUND
            // is an output.
            Assert.Equal("Parameters count for P_ITEMS is wrong.", Assert.ThrowsAny<Exception>(() => m_Provider.CreateCommand("SELECT * FROM P_ITEMS(1, 2)")).Message);
            Assert.Equal("Parameters count for P_RANGE is wrong.", Assert.ThrowsAny<Exception>(() => m_Provider.CreateCommand("SELECT * FROM P_RANGE()")).Message);
            // An unknown name in a select fails as soon as the command is created. By name, it
            // fails only at execution, with the name upper-cased.
            Assert.Equal("P_NONE not found in ServerObjects", Assert.ThrowsAny<Exception>(() => m_Provider.CreateCommand("SELECT * FROM P_NONE")).Message);
            Assert.Equal("Server object NONE is not found.", Assert.ThrowsAny<Exception>(() => m_Provider.CreateCommand("none", "").ExecuteReader()).Message);
            Assert.Equal("Cannot use ExecuteScalar for Stored Procedure.", Assert.ThrowsAny<Exception>(() => m_Provider.CreateCommand("P_ITEMS", "").ExecuteScalar()).Message);

            // P_TF expects one parameter. None gives 1!=0, and a wrongly named one is reported by
            // its position with both names.
            var command = m_Provider.CreateCommand("P_TF", "");
            Assert.StartsWith("Count parameters for [P_TF] not equal to original [1!=0]", Assert.ThrowsAny<Exception>(() => command.ExecuteReader()).Message);
            m_Provider.FillParameters(command, "@OTHER", 1);
            Assert.StartsWith("Found incompatible parameter [1: <@OTHER> != <@MINID>] in [P_TF]", Assert.ThrowsAny<Exception>(() => command.ExecuteReader()).Message);
        }

        [Fact]
        public void FillParametersTakesPairsAndTriples()
        {
            // The second FillParameters call replaces @OLD. A trailing name with no value adds
            // nothing. An int becomes Int32, and DBType.varchar becomes AnsiString.
            var command = m_Provider.CreateCommand("SELECT 1");
            m_Provider.FillParameters(command, "@OLD", 0);
            m_Provider.FillParameters(command, "@A", 1, "@B", DBType.varchar, "x", "@TRAILING");

            var parameters = ((IDbCommand)command).Parameters.Cast<SqlParameter>().ToList();
            Assert.Equal(new[] { "@A/Int32/1", "@B/AnsiString/x" }, parameters.Select(p => $"{p.ParameterName}/{p.DbType}/{p.Value}"));
        }

        [Fact]
        public void ParameterValuesAreNormalised()
        {
            // null becomes DBNull.Value both through a typed parameter and through
            // PrepareParameterValue.
            Assert.Equal(DBNull.Value, m_Provider.CreateParameterWithValue("@NONE", DBType.varchar, null).Value);
            Assert.Equal(DBNull.Value, m_Provider.PrepareParameterValue(null));

            // A name without @ gets one, and DateTime.MinValue becomes SqlDateTime.MinValue.
            var date = m_Provider.CreateParameterWithValue("WHEN", DBType.datetime, DateTime.MinValue);
            Assert.Equal("@WHEN", date.ParameterName);
            Assert.Equal(SqlDateTime.MinValue, date.Value);

            // The nchar parameter turns an all-blank value into DBNull but keeps the spaces around
            // text.
            var text = m_Provider.CreateParameter("@TEXT", DBType.nchar, 10);
            text.Value = "   ";
            Assert.Equal(DBNull.Value, text.Value);
            text.Value = " a ";
            Assert.Equal(" a ", text.Value);
        }

        [Fact]
        public void DBTypesMapToSqlDbTypesAndBack()
        {
            var map = new[]
            {
                (DBType.varchar, SqlDbType.VarChar), (DBType.datetime, SqlDbType.DateTime), (DBType.varbinary, SqlDbType.VarBinary),
                (DBType.money, SqlDbType.Money), (DBType.ntext, SqlDbType.NText), (DBType.nchar, SqlDbType.NChar),
                (DBType.decimal_, SqlDbType.Decimal), (DBType.integer, SqlDbType.Int), (DBType.blob, SqlDbType.Image),
                (DBType.xml, SqlDbType.Xml), (DBType.bit, SqlDbType.Bit), (DBType.float_, SqlDbType.Float), (DBType.guid, SqlDbType.UniqueIdentifier)
            };
            foreach (var (dbType, sqlDbType) in map)
            {
                Assert.Equal(sqlDbType, (SqlDbType)TDParameterCollection.FromDBType(dbType));
                Assert.Equal(dbType, TDParameterCollection.ToDBType((int)sqlDbType));
            }
            // int32 also maps to Int, but converting back from Int gives integer, so int32 is
            // checked one way only.
            Assert.Equal(SqlDbType.Int, (SqlDbType)TDParameterCollection.FromDBType(DBType.int32));
        }

        [Fact]
        public void ServerErrorsTellRetryAndWhoCausedThem()
        {
            using (var connection = m_StandIn.Open())
            {
                // Error 1205 is expected to allow a retry. A 50001 thrown by SQL is classed as a
                // user error and keeps its number as Code and its text as Message.
                var deadlock = Assert.IsType<TDDBException>(Record.Exception(() => m_Provider.CreateCommand("THROW 1205, 'deadlock', 1", connection).ExecuteNonQuery()));
                Assert.True(deadlock.AllowRetry);
                Assert.Equal((int)OutputDataExceptionTypeEnum.DatabaseError, deadlock.Type);

                var raised = Assert.IsType<TDDBException>(Record.Exception(() => m_Provider.CreateCommand("THROW 50001, 'custom failure', 1", connection).ExecuteNonQuery()));
                Assert.False(raised.AllowRetry);
                Assert.Equal("50001", raised.Code);
                Assert.Equal("custom failure", raised.Message);
                Assert.Equal((int)OutputDataExceptionTypeEnum.UserError, raised.Type);
            }
            var other = new InvalidOperationException();
            // An exception that does not come from SQL Server is returned unchanged.
            Assert.Same(other, m_Provider.ParseErrorMessage("header", other));
        }

        [Fact]
        public void AliasesSplitFieldsFromTheirNames()
        {
            // A field with no alias takes its own name as its alias: PRICE/PRICE.
            var aliases = TDAlias.GetAliasesList("ID AS X, NAME N, PRICE");

            Assert.Equal(new[] { "ID/X", "NAME/N", "PRICE/PRICE" }, aliases.ConvertAll(a => a.Field + "/" + a.Alias));
        }
    }
}
