namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// Kind of database server a connection string builder is for; the provider names no member.
    /// </summary>
    public enum DBServerType
    {
    }

    /// <summary>
    /// Kind of transaction asked of BeginTransaction; the provider names no member.
    /// </summary>
    public enum TransactionType
    {
    }

    public enum TDCommandType
    {
        ExecuteNonQuery,
        ExecuteReader
    }

    /// <summary>
    /// Kind of server object a command is built for; 0 is none of them.
    /// </summary>
    public enum DBObjectTypeEnum
    {
        StoredProcedure = 1,
        Table,
        Function,
        View,
        stored_procedure,
        table_valued_function
    }

    public enum DBType
    {
        blob,
        binary,
        bit,
        char_,
        cursor,
        datetime,
        decimal_,
        float_,
        guid,
        integer,
        int32,
        money,
        nchar,
        ntext,
        object_,
        varbinary,
        varchar,
        xml
    }

    /// <summary>
    /// Who caused a database error; 0 is kept for "not known".
    /// </summary>
    public enum OutputDataExceptionTypeEnum
    {
        UserError = 1,
        DatabaseError
    }
}
