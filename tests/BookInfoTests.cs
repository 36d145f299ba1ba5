using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using GalvaDor.BMS.Component;
using GalvaDor.BMS.Domain;
using GalvaDor.BMS.Manager;
using Xunit;

namespace GalvaDor.BMS.Tests
{
    /// <summary>
    /// 在测试进程里启动一次 SQL Server 替身
    /// </summary>
    public class StandIn
    {
        /// <summary>
        /// xUnit builds this fixture once for the whole collection, so the listener on port 1433
        /// and the in-memory database are set up a single time and shared by all its tests.
        /// </summary>
        public StandIn()
        {
            Stubs.SqlServer.Start(Path.Combine(AppContext.BaseDirectory, "BMSDB.sql"));
        }
    }

    [CollectionDefinition("BMSDB")]
    public class BmsdbCollection : ICollectionFixture<StandIn>
    {
    }

    [Collection("BMSDB")]
    public class BookInfoTests
    {
        private readonly BookInfoComponent component = new BookInfoComponent();

        private BookInfo NewBook()
        {
            // The GUID name keeps each added book unique, so Add's Single finds exactly one row.
            // The time of day checks that PublishDate keeps more than the date through the round
            // trip.
            return new BookInfo { BookName = Guid.NewGuid().ToString(), ChiefEditor = "主编甲", Publisher = "出版社乙", PublishDate = new DateTime(2001, 2, 3, 4, 5, 6), ISBN = "978-7-111" };
        }

        /// <summary>
        /// 添加一本书，由图书名称找回它的 ID
        /// </summary>
        private int Add(BookInfo book)
        {
            Assert.Equal(1, component.AddBook(book));
            // Finds the row by 图书名称, the title GetAllBookList gives the name column; Single throws
            // if that name is missing or appears twice.
            return component.GetAllBookList().Rows.Cast<DataRow>().Where(row => (string)row["图书名称"] == book.BookName).Select(row => (int)row["ID"]).Single();
        }

        /// <summary>
        /// 清空连接池后仍连着替身的连接，即没有关闭的连接
        /// </summary>
        private static int OpenConnections()
        {
            // Clearing the pools closes idle pooled connections, so any established TCP connection
            // to port 1433 that remains belongs to a SqlConnection left open. The count covers
            // every process on the machine.
            SqlConnection.ClearAllPools();
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == 1433 && c.State == TcpState.Established);
        }

        [Fact]
        public void AddBook_ThenGetBookInfoById_GivesBackEveryField()
        {
            BookInfo book = NewBook();
            int id = Add(book);

            BookInfo found = component.GetBookInfoById(id);

            Assert.Equal(id, found.Id);
            Assert.Equal(book.BookName, found.BookName);
            Assert.Equal(book.ChiefEditor, found.ChiefEditor);
            Assert.Equal(book.Publisher, found.Publisher);
            Assert.Equal(book.PublishDate, found.PublishDate);
            Assert.Equal(book.ISBN, found.ISBN);

            // With a null name the insert must raise SqlException, and the check after it shows
            // the failing call still released its connection.
            book.BookName = null;
            Assert.Throws<SqlException>(() => component.AddBook(book));
            Assert.Equal(0, OpenConnections());
        }

        [Fact]
        public void GetAllBookList_HasDisplayTitlesAndTheAddedBook()
        {
            BookInfo book = NewBook();
            int id = Add(book);

            DataTable all = component.GetAllBookList();

            Assert.Equal(new[] { "ID", "图书名称", "主编", "出版社", "出版日期", "ISBN号" }, all.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            DataRow row = all.Rows.Cast<DataRow>().Single(r => (int)r["ID"] == id);
            Assert.Equal(new object[] { id, book.BookName, book.ChiefEditor, book.Publisher, book.PublishDate, book.ISBN }, row.ItemArray);
        }

        [Fact]
        public void EditBook_ChangesTheStoredBook_AndZeroForAnUnknownId()
        {
            BookInfo book = component.GetBookInfoById(Add(NewBook()));
            book.Publisher = "出版社丙";
            book.PublishDate = new DateTime(2010, 11, 12);

            Assert.Equal(1, component.EditBook(book));
            BookInfo found = component.GetBookInfoById(book.Id);
            Assert.Equal("出版社丙", found.Publisher);
            Assert.Equal(new DateTime(2010, 11, 12), found.PublishDate);

            // Id -1 matches no row, so EditBook returns 0 rather than failing; the null ISBN after
            // it must make the call throw and still release its connection.
            book.Id = -1;
            Assert.Equal(0, component.EditBook(book));
            book.ISBN = null;
            Assert.Throws<SqlException>(() => component.EditBook(book));
            Assert.Equal(0, OpenConnections());
        }

        [Fact]
        public void GetBookInfoById_UnknownId_IsNull()
        {
            Assert.Null(component.GetBookInfoById(-1));
        }

        [Fact]
        public void SqlHelper_RunsSqlFourWays()
        {
            BookInfo book = NewBook();
            int id = Add(book);

            DataTable table = SqlHelper.ExcuteDataTable("select ISBN from BookInfo where Id = @id", CommandType.Text, new SqlParameter("@id", id));
            Assert.Equal(book.ISBN, table.Rows[0]["ISBN"]);
            Assert.Equal(1, SqlHelper.ExecuteScalar("select count(*) from BookInfo where BookName = @name", CommandType.Text, new SqlParameter("@name", book.BookName)));
            Assert.Equal(1, SqlHelper.ExecuteNonQuery("update BookInfo set ISBN = @isbn where Id = @id", CommandType.Text, new SqlParameter("@isbn", "978-7-222"), new SqlParameter("@id", id)));

            SqlDataReader reader = SqlHelper.ExecuteReader("select ISBN from BookInfo where Id = @id", CommandType.Text, new SqlParameter("@id", id));
            // The reader's connection is reached through its non-public Connection property by
            // reflection, so the test can see that Close on the reader also closed the connection
            // ExecuteReader opened.
            SqlConnection connection = (SqlConnection)typeof(SqlDataReader).GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
            Assert.True(reader.Read());
            Assert.Equal("978-7-222", reader.GetString(0));
            reader.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void SqlHelper_WithoutParameters_AddsNone()
        {
            string sql = "select count(*) from BookInfo";
            // count(*) with no where clause gives one row and an int scalar whatever the table
            // holds. Passing null for the parameters must add none and not throw.
            Assert.Equal(1, SqlHelper.ExcuteDataTable(sql, CommandType.Text, null).Rows.Count);
            Assert.IsType<int>(SqlHelper.ExecuteScalar(sql, CommandType.Text, null));
            Assert.Equal(0, SqlHelper.ExecuteNonQuery("update BookInfo set ISBN = ISBN where Id = -1", CommandType.Text, null));
            using (SqlDataReader reader = SqlHelper.ExecuteReader(sql, CommandType.Text, null))
            {
                Assert.True(reader.Read());
            }
        }

        [Fact]
        public void SqlHelper_RefusedStatement_ThrowsSqlException()
        {
            Assert.Throws<SqlException>(() => SqlHelper.ExecuteReader("select * from NoSuchTable", CommandType.Text));
            Assert.Throws<SqlException>(() => SqlHelper.ExecuteNonQuery("insert into NoSuchTable values (1)", CommandType.Text));
        }
    }
}
