-- WorkgroupShare 2.0 database: the tables and columns WgsCvt reads and writes, typed as
-- the Access file has them: counter ids, Yes/No fields as integers (-1 true, 0 false).
-- Folders.LastItemUpdate is 2.1's; WgsCvt /update adds it.
create table Users (
    ID integer primary key autoincrement,
    Name varchar(50),
    LoginName varchar(50),
    WorkgroupShareUser integer default 0
);

create table Folders (
    ID integer primary key autoincrement,
    Name varchar(50),
    Owner integer,
    ItemTable varchar(50),
    SystemFolder integer default 0,
    Parent integer default 0
);

create table Contacts (
    ID integer primary key autoincrement,
    Name varchar(255),
    Owner integer,
    Folder integer,
    Created datetime,
    Modified datetime,
    FileAs varchar(255),
    DistList integer default 0,
    Title varchar(50),
    FirstName varchar(50),
    MiddleName varchar(50),
    LastName varchar(50),
    Suffix varchar(50),
    MessageClass varchar(50)
);

create table EmailAddresses (
    ID integer primary key autoincrement,
    Name varchar(50),
    OwnerTable varchar(50),
    OwnerID integer,
    Address varchar(255)
);

create table Recipients (
    ID integer primary key autoincrement,
    Created datetime,
    Modified datetime,
    Name varchar(255),
    Address varchar(255),
    OwnerTable varchar(50),
    OwnerID integer
);
