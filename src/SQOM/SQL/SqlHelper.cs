/*
 * Wraps SqlClient calls as static helpers. ExecuteNonQuery, ExecuteReader and ExecuteScalar
 * overloads accept a connection string, an open connection or a transaction. Each routes through
 * PrepareCommand, which opens the connection when needed, sets text, type and transaction, and
 * adds the non-null parameters. String overloads create their own connection and close it
 * themselves or leave that to the reader or async callback; connection and transaction overloads
 * leave it open. A process-wide cache hands out cloned parameter arrays, and BulkToDB loads a
 * DataTable through SqlBulkCopy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;


namespace Framework.SQL
{
    public abstract class SqlHelper
    {
        /// <summary>
        /// 执行相关操作(非异步)
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">命令运行的类型：存储过程/T-SQL语句</param>
        /// <param name="cmdText">T-SQL语句/存储过程名称</param>
        /// <param name="commandParameters">语句中可能使用到的参数</param>
        /// <returns>返回受影响的行数</returns>
        public static int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, SqlParameter[] commandParameters = null, bool isAsync = false, int? commandTimeOut = null)
        {
            SqlCommand cmd = new SqlCommand();
            // A null timeout keeps SqlCommand's default CommandTimeout of 30 seconds.
            if (commandTimeOut != null)
            {
                cmd.CommandTimeout = (int)commandTimeOut;

            }
            // The asynchronous path does not wait for the result, so it always returns -1.
            int val = -1;
            if (isAsync == false)
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                    // For stored procedures a return-value parameter is appended after
                    // PrepareCommand, and the result becomes the procedure's RETURN code instead
                    // of the affected-row count.
                    if (cmdType == CommandType.StoredProcedure)
                        cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                    val = cmd.ExecuteNonQuery();
                    if (cmdType == CommandType.StoredProcedure)
                        val = (cmd.Parameters["@RETURN_VALUE"] != null ? (int)cmd.Parameters["@RETURN_VALUE"].Value : -1);
                    // Clearing detaches the caller's SqlParameter objects, which may belong to
                    // only one command's collection at a time, so they can be reused.
                    cmd.Parameters.Clear();
                }
            }
            else
            {
                // This connection is not disposed here; the command is passed as the async state
                // so the callback can reach and close it.
                SqlConnection conn = new SqlConnection(connectionString);
                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                if (isAsync)
                {
                    AsyncCallback callBack = new AsyncCallback(CallbackAsyncExecuteNonQuery);
                    cmd.BeginExecuteNonQuery(callBack, cmd);
                }
            }
            return val;
        }

        /// <summary>
        /// use callback to garentee the connection close
        /// </summary>
        /// <param name="callBack"></param>
        private static void CallbackAsyncExecuteNonQuery(IAsyncResult callBack)
        {
            using (SqlCommand finish = callBack.AsyncState as SqlCommand)
            {
                try
                {
                    // EndExecuteNonQuery runs only while the connection is still open; the finally
                    // closes it and the using disposes the command even when End throws.
                    if (finish.Connection.State == ConnectionState.Open)
                    {
                        finish.EndExecuteNonQuery(callBack);
                    }
                }
                finally
                {
                    finish.Connection.Close();
                }
            }
        }

        public static bool TestConnect(string connectionString)
        {
            string cmdText = "select count(*) from [sys].[databases]";

            // Returns true when sys.databases has any row; a connection failure surfaces as an
            // exception, not as false.
            return Convert.ToInt32(ExecuteScalar(connectionString, CommandType.Text, cmdText)) > 0;
        }
        /// <summary>
        /// The caller's connection is opened if needed and left open; closing it is the caller's
        /// job.
        /// </summary>
        public static int ExecuteNonQuery(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();
            PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
            int val = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            return val;
        }

        /// <summary>
        /// Execute a SqlCommand (that returns no resultset) using an existing SQL Transaction 
        /// using the provided parameters.
        /// </summary>
        public static int ExecuteNonQuery(SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();
            // The command runs on the transaction's connection within that transaction; after
            // commit or rollback trans.Connection is null and the call fails.
            PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
            int val = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            return val;
        }

        /// <summary>
        /// Because timeOut precedes the params array, callers passing parameters must supply
        /// timeOut, null included, positionally.
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, int? timeOut = null, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();
            if (timeOut != null)
            {
                cmd.CommandTimeout = (int)timeOut;
            }

            SqlConnection conn = new SqlConnection(connectionString);

            // we use a try/catch here because if the method throws an exception we want to 
            // close the connection throw code, because no datareader will exist, hence the 
            // commandBehaviour.CloseConnection will not work
            try
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                // CloseConnection makes the returned reader own the connection: the caller must
                // close or dispose the reader, which then closes the connection.
                SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return rdr;
            }
            catch
            {
                conn.Close();
                throw;
            }

        }

        public static object ExecuteScalar(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
                // ExecuteScalar yields the first column of the first row, or null when there are
                // no rows; the using block closes the connection on return or throw.
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return val;
            }
        }

        public static object ExecuteScalar(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();
            PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
            object val = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            return val;
        }

        /// <summary>
        /// A synchronized Hashtable shared by all threads and callers for the life of the process,
        /// keyed by caller-chosen strings.
        /// </summary>
        private static Hashtable parmCache = Hashtable.Synchronized(new Hashtable());

        public static void CacheParameters(string cacheKey, params SqlParameter[] commandParameters)
        {
            // A repeated key overwrites the earlier array; the array itself is stored, not copied.
            parmCache[cacheKey] = commandParameters;
        }

        public static SqlParameter[] GetCachedParameters(string cacheKey)
        {
            SqlParameter[] cachedParms = (SqlParameter[])parmCache[cacheKey];

            if (cachedParms == null)
                return null;

            // Each caller gets fresh clones, so the cached originals never get attached to a
            // command and can be handed out again.
            SqlParameter[] clonedParms = new SqlParameter[cachedParms.Length];

            for (int i = 0, j = cachedParms.Length; i < j; i++)
                clonedParms[i] = (SqlParameter)((ICloneable)cachedParms[i]).Clone();

            return clonedParms;
        }

        private static void PrepareCommand(SqlCommand cmd, SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {

            // An already-open connection, including one bound to a transaction, is used as is.
            if (conn.State != ConnectionState.Open)
                conn.Open();

            cmd.Connection = conn;
            cmd.CommandText = cmdText;

            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = cmdType;

            if (cmdParms != null)
            {
                foreach (SqlParameter parm in cmdParms)
                {
                    if (parm != null)
                        cmd.Parameters.Add(parm);
                }
            }
        }

        /// <summary>
        ///批量插入数据库
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="dt"></param>
        /// <param name="mappingCollections"></param>
        /// <param name="tableName"></param>
        public static void BulkToDB(string connection, DataTable dt, IEnumerable<SqlBulkCopyColumnMapping> mappingCollections, string tableName, bool isIdIgnore = true)
        {
            SqlConnection conn = new SqlConnection(connection);
            SqlBulkCopy bulkCopy;
            // With isIdIgnore the server generates identity values; otherwise KeepIdentity writes
            // the table's own id values.
            if (isIdIgnore)
            {
                bulkCopy = new SqlBulkCopy(conn);
            }
            else
            {
                bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity, null);
            }

            // Rows are sent in batches of at most 20000: 50000 rows go as 20000, 20000 and 10000,
            // while 500 rows go as one batch of 500.
            bulkCopy.BatchSize = dt.Rows.Count > 20000 ? 20000 : dt.Rows.Count;
            bulkCopy.DestinationTableName = tableName;
            foreach (var item in mappingCollections)
            {
                bulkCopy.ColumnMappings.Add(item);
            }
            try
            {
                conn.Open();
                // An empty table still opens and closes the connection but writes nothing.
                if (dt != null && dt.Rows.Count != 0)
                    bulkCopy.WriteToServer(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
                if (bulkCopy != null)
                    bulkCopy.Close();
            }


        }
    }

    public enum Enum_ReadType
    {
        /// <summary>
        /// 正常
        /// </summary>
        Normal,
        /// <summary>
        /// 脏读
        /// </summary>
        ReadPast,
        /// <summary>
        /// 无锁读取
        /// </summary>
        ReadUnlock,
    }
}
