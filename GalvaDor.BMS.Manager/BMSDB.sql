-- BMSDB 数据库的表结构；BookInfoManager 的 insert 不列出列名，列的顺序即是约定
create table BookInfo
(
    Id int identity(1,1) primary key,
    BookName nvarchar(50),
    ChiefEditor nvarchar(50),
    Publisher nvarchar(50),
    PublishDate datetime,
    ISBN nvarchar(50)
);
