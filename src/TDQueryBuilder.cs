/*
 * Builds the SQL text of a read command for a table-like object, a table-valued function or a
 * stored procedure, and wraps it in a TDCommand.
 */
using System.Data.SqlClient;
using RaldaNo.EvtaRia.Core;

namespace RaldaNo.EvtaRia.MSSQL
{
    public class TDQueryBuilder
    {
        public ITDCommand GetSelectCommand(MSProvider provider, string output, string dbObjectTypeName, string input, DBObjectTypeEnum dbObjectType, int recordsCount, ITDTransaction tdTransaction) {
            string query;
            switch (dbObjectType) {
                case DBObjectTypeEnum.stored_procedure:
                    // The procedure receives input as its leading arguments, followed by a locally
                    // declared cursor passed as an OUTPUT parameter.
                    query = string.Format("DECLARE @RESULTCURSOR CURSOR; EXEC {0} {1}, @RESULTCURSOR OUTPUT", dbObjectTypeName, input);
                    break;
                case DBObjectTypeEnum.table_valued_function:
                    // With output "a+b", name F, input "1" and recordsCount 5, this gives "SELECT
                    // TOP 5 a||b FROM F(1)"; a recordsCount of 0 drops the TOP clause.
                    query = string.Format("{0} {1} FROM {2}({3})", (recordsCount == 0 ? "SELECT" : string.Format("SELECT TOP {0}", recordsCount)), output.Replace("+", "||"), dbObjectTypeName, input);
                    break;
                default:
                    query = string.Format("{0} {1} FROM {2} {3}", (recordsCount == 0 ? "SELECT" : string.Format("SELECT TOP {0}", recordsCount)), output.Replace("+", "||"), dbObjectTypeName, input);
                    break;
            }

            // Without a transaction, the command has no connection. With one, the command joins
            // that transaction's connection.
            TDCommand command = tdTransaction == null
                ? new TDCommand(provider, new SqlCommand(query))
                : new TDCommand(provider, new SqlCommand(query, (SqlConnection)tdTransaction.Connection, (SqlTransaction)tdTransaction.Transaction));

            // Stores the output list as given, before the + to || replacement.
            command.DBObjectOutputFields = output;
            return command;
        }
    }
}
