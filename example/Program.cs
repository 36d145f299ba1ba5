/*
 * Works the way a user interface would. It adds two books through BookInfoComponent and prints
 * every listed book as a tab-separated table under its column titles. It then reads the first
 * listed book by Id, changes its publisher, reads it again, and shows that an unknown Id gives
 * null. Last, it calls the four SqlHelper methods directly with SqlParameter values. These return
 * a DataTable, a reader, a scalar and an affected-row count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using GalvaDor.BMS.Component;
using GalvaDor.BMS.Domain;
using GalvaDor.BMS.Manager;

namespace GalvaDor.BMS.Example
{
    /// <summary>
    /// 示例：像界面一样使用业务层和 SqlHelper
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            BookInfoComponent component = new BookInfoComponent();
            // Each AddBook result is printed as returned; the tests expect 1 for a stored book.
            Console.WriteLine("AddBook: " + component.AddBook(new BookInfo { BookName = "三体", ChiefEditor = "刘慈欣", Publisher = "重庆出版社", PublishDate = new DateTime(2008, 1, 1), ISBN = "9787536692930" }));
            Console.WriteLine("AddBook: " + component.AddBook(new BookInfo { BookName = "围城", ChiefEditor = "钱锺书", Publisher = "人民文学出版社", PublishDate = new DateTime(1991, 2, 1), ISBN = "9787020024759" }));

            DataTable all = component.GetAllBookList();
            foreach (DataColumn column in all.Columns)
            {
                Console.Write(column.ColumnName + "\t");
            }
            Console.WriteLine();
            foreach (DataRow row in all.Rows)
            {
                Console.WriteLine(string.Join("\t", row.ItemArray));
            }

            // ID is the title the list gives the key column, and the cast needs it back as an int.
            // This is whichever book the list gives first, not necessarily one just added, and an
            // empty list makes Rows[0] throw.
            int id = (int)all.Rows[0]["ID"];
            BookInfo book = component.GetBookInfoById(id);
            Console.WriteLine("GetBookInfoById(" + id + "): " + book.BookName + ", " + book.PublishDate.ToString("yyyy-MM-dd"));
            book.Publisher = "科幻世界";
            Console.WriteLine("EditBook: " + component.EditBook(book));
            Console.WriteLine("after edit: " + component.GetBookInfoById(id).Publisher);
            Console.WriteLine("GetBookInfoById(-1) is null: " + (component.GetBookInfoById(-1) == null));

            // Rows[0] assumes the book by this editor added above is present; with no match it
            // throws.
            DataTable found = SqlHelper.ExcuteDataTable("select BookName from BookInfo where ChiefEditor = @editor", CommandType.Text, new SqlParameter("@editor", "钱锺书"));
            Console.WriteLine("ExcuteDataTable: " + found.Rows[0][0]);
            // The using block disposes the reader, and the tests expect closing it to also close
            // the connection ExecuteReader opened.
            using (SqlDataReader reader = SqlHelper.ExecuteReader("select ISBN from BookInfo where Id = @id", CommandType.Text, new SqlParameter("@id", id)))
            {
                while (reader.Read())
                {
                    Console.WriteLine("ExecuteReader: " + reader.GetString(0));
                }
            }
            Console.WriteLine("ExecuteScalar: " + SqlHelper.ExecuteScalar("select count(*) from BookInfo where PublishDate < @date", CommandType.Text, new SqlParameter("@date", new DateTime(2000, 1, 1))));
            // Prints the affected-row count, which is 1 while the Id read above still exists.
            Console.WriteLine("ExecuteNonQuery: " + SqlHelper.ExecuteNonQuery("update BookInfo set ISBN = @isbn where Id = @id", CommandType.Text, new SqlParameter("@isbn", "978-7-5366-9293-0"), new SqlParameter("@id", id)));
        }
    }
}
