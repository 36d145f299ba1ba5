/*
 * Reads and writes rows of the BookInfo table through ADO.NET, each method creating its own
 * SqlConnection from the class's connection string. GetAllBookList returns a DataTable for
 * listing. AddBook and EditBook bind a BookInfo's properties to named parameters and return the
 * affected-row count. GetBookInfoById maps the first matching row back into a BookInfo. Calls
 * share no state beyond the connection string, so they need no particular order.
 */
using System.Data;
using System.Data.SqlClient;
using GalvaDor.BMS.Domain;

namespace GalvaDor.BMS.Manager
{
    /// <summary>
    /// 业务的方法（对数据库进行增删改查）
    /// </summary>
    public class BookInfoManager
    {
        //建一个连接地址
        private static readonly string ConnectionString = "Data Source=dbserver.example;Initial Catalog=BMSDB;User ID=sa;Password=<password>;";


        public DataTable GetAllBookList()
        {
            //定义DataTalbe变量，用于接收数据
            DataTable all = new DataTable();
            //创建连接对象、和连接语句
            SqlConnection conn = new SqlConnection(ConnectionString);
            // Columns are aliased to Chinese display headers, so the returned DataTable exposes
            // those names rather than the BookInfo column names that GetBookInfoById reads.
            string sql = "select Id ID, BookName 图书名称,ChiefEditor 主编,Publisher 出版社,PublishDate 出版日期,ISBN ISBN号 from BookInfo ";

            SqlCommand sqlCmd = new SqlCommand(sql, conn);
            //执行命令，并用DataAdapter操作数据
            SqlDataAdapter sqlDa = new SqlDataAdapter(sqlCmd);
            // Fill opens the connection itself when it is closed and closes it again afterwards,
            // so no explicit Open is needed here.
            sqlDa.Fill(all);
            return all;
        }

        /// <summary>
        /// 添加操作
        /// </summary>
        public int AddBook(BookInfo entity)
        {
            int c = 0;

            using SqlConnection conn = new SqlConnection(ConnectionString);

            // The insert names no columns, so the five values are matched in order to the table's
            // columns with Id left to the table itself. The parameter names only have to agree
            // with the AddWithValue calls below, which is why the @pulishDate spelling repeats
            // there.
            string sql = "insert into BookInfo values (@bookName ,@chiefEditor,@publisher,@pulishDate,@ISBN)";


            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.CommandText = sql;
            sqlCmd.Connection = conn;
            // AddWithValue infers each parameter's SQL type from the property's runtime type, for
            // example PublishDate as a DateTime.
            sqlCmd.Parameters.AddWithValue("@bookName", entity.BookName);
            sqlCmd.Parameters.AddWithValue("@chiefEditor", entity.ChiefEditor);
            sqlCmd.Parameters.AddWithValue("@publisher", entity.Publisher);
            sqlCmd.Parameters.AddWithValue("@pulishDate", entity.PublishDate);
            sqlCmd.Parameters.AddWithValue("@ISBN", entity.ISBN);

            conn.Open();

            // Returns the number of rows inserted, 1 on success. If ExecuteNonQuery throws, the
            // using declaration still closes the connection.
            c = sqlCmd.ExecuteNonQuery();
            conn.Close();
            return c;
        }

        /// <summary>
        /// 编辑图书
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public int EditBook(BookInfo entity)
        {
            int c = 0;
            using SqlConnection conn = new SqlConnection(ConnectionString);

            // string.Format with no arguments returns the text unchanged; every value reaches the
            // statement only through the parameters bound below.
            string sql = string.Format(@"Update BookInfo set BookName = @bookName ,
            ChiefEditor = @chiefEditor,Publisher = @publisher,
            PublishDate = @pulishDate,ISBN = @ISBN where Id = @Id");


            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.CommandText = sql;
            sqlCmd.Connection = conn;
            sqlCmd.Parameters.AddWithValue("@bookName", entity.BookName);
            sqlCmd.Parameters.AddWithValue("@chiefEditor", entity.ChiefEditor);
            sqlCmd.Parameters.AddWithValue("@publisher", entity.Publisher);
            sqlCmd.Parameters.AddWithValue("@pulishDate", entity.PublishDate);
            sqlCmd.Parameters.AddWithValue("@ISBN", entity.ISBN);
            // @Id selects the row to change; if no row has that Id, ExecuteNonQuery returns 0
            // instead of throwing.
            sqlCmd.Parameters.AddWithValue("@Id", entity.Id);

            conn.Open();

            c = sqlCmd.ExecuteNonQuery();
            conn.Close();
            return c;

        }


        /// <summary>
        /// 根据ID获取Book信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public BookInfo GetBookInfoById(int id)
        {
            BookInfo entity = new BookInfo();
            using SqlConnection conn = new SqlConnection(ConnectionString);

            string sql = "select * from BookInfo where Id=@Id";

            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.CommandText = sql;
            sqlCmd.Connection = conn;
            sqlCmd.Parameters.AddWithValue("@Id", id);

            DataTable dt = new DataTable();

            conn.Open();

            SqlDataAdapter a = new SqlDataAdapter(sqlCmd);

            // Fill leaves dt empty when no row matches, and the check below turns that into a null
            // result.
            a.Fill(dt);
            //执行命令，处理查询后返回的二维表
            conn.Close();
            // Only the first row is read; any further matches are ignored.
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow row = dt.Rows[0];
                entity.BookName = row["BookName"].ToString();
                entity.ChiefEditor = row["ChiefEditor"].ToString();
                entity.ISBN = row["ISBN"].ToString();
                // PublishDate and Id are converted to strings and parsed back. ToString and Parse
                // both use the current culture, so the round trip matches, but a NULL column
                // becomes an empty string and Parse then throws FormatException.
                entity.PublishDate = System.DateTime.Parse(row["PublishDate"].ToString());
                entity.Publisher = row["Publisher"].ToString();
                entity.Id = int.Parse(row["Id"].ToString());

                return entity;
            }
            // null tells the caller no row has this Id; the entity created at the start is
            // discarded.
            return null;



        }

    }
}
