create table users_users
(
    uid int identity(1,1) primary key,
    username nvarchar(50),
    displayname nvarchar(50),
    email nvarchar(100),
    department nvarchar(50),
    tel nvarchar(50)
);
create table helpdesk_lists
(
    id int identity(1,1) primary key,
    category1id int,
    category1name nvarchar(50),
    category2id int,
    category2name nvarchar(50),
    category3id int,
    category3name nvarchar(50),
    title nvarchar(500),
    priority nvarchar(20),
    status nvarchar(20),
    contents ntext,
    contactname nvarchar(50),
    contactdept nvarchar(50),
    contactemail nvarchar(100),
    contacttel nvarchar(50),
    sladate datetime,
    uid int,
    createdate datetime,
    username nvarchar(50),
    handleid int,
    handleby nvarchar(50),
    handledate datetime,
    isclose bit default 0
);
create table helplist_reply
(
    ticketid int,
    contents ntext,
    replydate datetime,
    replyuser nvarchar(50),
    replyuserid int,
    userrole nvarchar(50)
);
