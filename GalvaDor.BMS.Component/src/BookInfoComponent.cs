using GalvaDor.BMS.Manager;
using System.Data;
using GalvaDor.BMS.Domain;

namespace GalvaDor.BMS.Component{
    /// <summary>
    /// 处理图书信息相关业务逻辑的类
    /// </summary>
    public class BookInfoComponent{

        //定义处理图书信息的dal业务层对象，目的用来实现
        //component层与dal层之前的数据交互。
        private BookInfoManager manager = new BookInfoManager();

        /// <summary>
        /// 调用图书管理器对象获取所有图书信息的方法
        /// </summary>
        /// <returns>包含所有图书信息表</returns>
        public DataTable GetAllBookList()
        {
           // Only forwards to the shared manager; any column shaping or filtering happens there,
           // so callers binding this table to the UI depend on whatever schema the manager
           // returns.
           return manager.GetAllBookList();//返回类型为DataTable, 返回数据库中的所有图书信息
        }

        /// <summary>
        /// 调用图书管理器对象添加图书的方法
        /// </summary>
        /// <param name="entity">添加图书的图书实体对象</param>
        /// <returns>添加是否成功</returns>
        public int AddBook(BookInfo entity)
        {
            // The int is passed through unchanged; this layer does no validation, so a null or
            // incomplete entity reaches the manager as is.
            return manager.AddBook(entity);
        }

        /// <summary>
        /// 通过图书ID 获取图书信息
        /// </summary>
        /// <returns>图书ID对应的图书实体类</returns>
        public BookInfo GetBookInfoById(int id)
        {
            // No null check on the result; callers must handle whatever the manager returns for an
            // unknown id.
            return manager.GetBookInfoById(id);
        }

        /// <summary>
        /// 编辑图书公方法
        /// </summary>
        /// <param name="entity">编辑图书的图书实体</param>
        /// <returns>编辑是否成功</returns>
        public int EditBook(BookInfo entity)
        {
            // Result code is returned untouched, as with AddBook.
            return manager.EditBook(entity);
        }

    }
}
