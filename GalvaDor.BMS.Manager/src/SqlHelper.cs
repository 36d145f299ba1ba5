/*
 * Wraps four ADO.NET execution patterns as static methods. Each takes SQL text or a procedure
 * name, a CommandType and optional SqlParameters, and builds its own connection from the class's
 * connection string. ExcuteDataTable buffers the whole result in memory, while ExecuteScalar and
 * ExecuteNonQuery open and dispose a connection per call. ExecuteReader hands an open connection
 * to the caller through the returned reader. Passing null for pms skips parameter binding.
 */
using System.Data;
using System.Data.SqlClient;



namespace GalvaDor.BMS.Manager
{
    /// <summary>
    /// 数据库操作帮助类
    /// </summary>

    public class SqlHelper
    {
        //建一个连接地址
        private static readonly string ConnectionString = "Data Source=dbserver.example;Initial Catalog=BMSDB;User ID=sa;Password=<password>;";


        #region SqlHelper方法

        /// <summary>
        /// DataTable方式执行sql语句
        /// </summary>
        public static DataTable ExcuteDataTable(string strSql,CommandType cmdType, params SqlParameter[] pms)
        {
            //数据库适配器
            using (SqlDataAdapter da = new SqlDataAdapter(strSql, ConnectionString))
            {
                //判断命令执行类型
                da.SelectCommand.CommandType = cmdType;
                //判断是否需要参数
                if (pms != null)
                {
                    // AddRange throws if a parameter already belongs to another command's
                    // collection, so each call needs fresh SqlParameter instances.
                    da.SelectCommand.Parameters.AddRange(pms);
                }
                //创建一个DataTable结果集
                DataTable ds = new DataTable();
                //填充结果集
                da.Fill(ds);
                // The table is fully filled before the adapter is disposed, so it stays usable
                // after return.
                return ds;
            }
        }
        

        /// <summary>
        /// ExecuteReader执行sql语句
        /// </summary>
        public static SqlDataReader ExecuteReader(string strSql, CommandType cmdType, params SqlParameter[] pms)
        {
            // The connection is not wrapped in using because it must stay open after this method
            // returns, until the reader closes it.
            SqlConnection conn = new SqlConnection(ConnectionString);
            //创建数据库命令
            using (SqlCommand cmd = new SqlCommand(strSql, conn))
            {
                //设置命令类型
                cmd.CommandType = cmdType;
                //判断是否需要参数
                if (pms != null)
                {
                    cmd.Parameters.AddRange(pms);
                }
                // On success, CommandBehavior.CloseConnection makes the returned reader own the
                // connection, so the caller must close or dispose the reader to release it.
                // Disposing cmd at the end of the using block does not close it.
                try
                {
                    //打开数据库连接
                    conn.Open();
                    //执行查询语句 设置关闭执行器时关闭连接关闭连接
                    return cmd.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch
                {
                    //抛出异常，终止代码执行
                    conn.Close();
                    // On failure there is no reader to close the connection, so it is released
                    // here before the exception propagates.
                    conn.Dispose();
                    // A bare throw rethrows the original exception with its stack trace intact.
                    throw;
                }
            }
        }
        /// <summary>
        /// ExecuteScalar执行sql语句
        /// </summary>
        public static object ExecuteScalar(string strSql, CommandType cmdType, params SqlParameter[] pms)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                // ExecuteScalar returns the first column of the first row. It gives null when
                // there are no rows and DBNull.Value when that cell is NULL, so callers must check
                // both before casting.
                using (SqlCommand cmd = new SqlCommand(strSql, conn))
                {
                    // With CommandType.StoredProcedure, strSql is read as the procedure name
                    // instead of SQL text.
                    cmd.CommandType = cmdType;
                    //判断是否需要参数
                    if (pms != null)
                    {
                        cmd.Parameters.AddRange(pms);
                    }
                    //打开数据库连接
                    conn.Open();
                    //执行sql语句
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// ExecuteNonQuery方法执行sql语句
        /// </summary>
        public static int ExecuteNonQuery(string strSql, CommandType cmdType, params SqlParameter[] pms)
        {
            //创建数据库连接
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                //创建数据库命令
                using (SqlCommand cmd = new SqlCommand(strSql, conn))
                {
                    //设置命令类型
                    cmd.CommandType = cmdType;
                    //判断是否需要参数
                    if (pms != null)
                    {
                        // The count returned below is the number of affected rows for INSERT,
                        // UPDATE and DELETE, and -1 for other statements.
                        cmd.Parameters.AddRange(pms);
                    }
                    //打开数据库连接
                    conn.Open();
                    //执行sql语句
                    return cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion
    }
}
