/*
 * Plain settable properties for one book; the example and tests fill it to add or edit a book and
 * get it back by Id.
 */
using System;

namespace GalvaDor.BMS.Domain
{
    /// <summary>
    /// 图书信息实体类
    /// </summary>
    public class BookInfo
    {
        public int Id { get; set; }
        public string BookName { get; set; }
        public string ChiefEditor { get; set; }
        public string Publisher { get; set; }
        public DateTime PublishDate { get; set; }
        public string ISBN { get; set; }
    }
}
