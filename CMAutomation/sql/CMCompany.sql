-- Card Manager company database: the tables and columns that CMAutomation's jobs read.
CREATE TABLE dbo.COMPANY (
    [KEYFIELD] varchar(4) NOT NULL,
    [SBUFFER] varchar(255) NULL,
    [DBUFFER] int NULL
);

CREATE TABLE dbo.OOHEAD (
    [HEADID] int NOT NULL,
    [TYPE] varchar(1) NULL,
    [DETAILSVALID] bit NULL
);

CREATE TABLE dbo.OODET (
    [DETID] int NOT NULL,
    [HEADID] int NOT NULL,
    [ERRORMESS] varchar(255) NULL
);

CREATE TABLE dbo.qCustomer (
    [ACCOUNT] varchar(10) NOT NULL,
    [SERVICEGROUP] varchar(10) NULL,
    [PASSDAYS] int NULL,
    [EXPORTSYS] int NULL,
    [WAREHSE] smallint NULL
);

CREATE TABLE dbo.SEASHEAD (
    [SEASON] varchar(10) NOT NULL
);

CREATE TABLE dbo.PARTCODE (
    [PARTCODE] varchar(10) NOT NULL,
    [SERVICE] int NULL
);

CREATE TABLE dbo.ORDSHEAD (
    [UID] int NOT NULL,
    [ACCOUNT] varchar(10) NULL,
    [SEASON] varchar(10) NULL,
    [BROKER] varchar(10) NULL,
    [ORD_TYPE] varchar(1) NULL,
    [COMPLETE] bit NULL,
    [STATUS] varchar(1) NULL,
    [DESPDATE] datetime NULL,
    [WAREHSE] smallint NULL,
    [LOAD_BY] varchar(10) NULL,
    [PROCTYPE] varchar(1) NULL
);

CREATE TABLE dbo.BACKHEAD (
    [DISPLAY] int NOT NULL,
    [ACCOUNT] varchar(10) NULL,
    [STATUS] varchar(1) NULL,
    [SEASON] varchar(10) NULL,
    [DESPDATE] datetime NULL,
    [LOAD_BY] varchar(10) NULL,
    [TICKETS] int NULL
);

CREATE TABLE dbo.BILLHEAD (
    [UID] int NOT NULL,
    [ACCOUNT] varchar(10) NULL,
    [ORDERNUM] int NULL,
    [SEASON] varchar(10) NULL,
    [ISCONF] bit NULL,
    [PROCTYPE] varchar(1) NULL,
    [INVOICEDATE] datetime NULL,
    [WAREHSE] smallint NULL,
    [LOAD_BY] varchar(10) NULL,
    [ORD_TYPE] varchar(1) NULL,
    [IN_USE] bit NULL,
    [RELEASED] bit NULL
);

CREATE TABLE dbo.INVHHEAD (
    [UID] int NOT NULL,
    [ACCOUNT] varchar(10) NULL,
    [INVNUMBR] int NULL,
    [TRANTYPE] varchar(1) NULL,
    [SEASON] varchar(10) NULL,
    [ORD_TYPE] varchar(1) NULL,
    [IN_USE] bit NULL
);

CREATE TABLE dbo.INDHHEAD (
    [UID] int NOT NULL,
    [INVUID] int NOT NULL,
    [PRINTED] bit NULL,
    [EXPORTED] bit NULL
);
