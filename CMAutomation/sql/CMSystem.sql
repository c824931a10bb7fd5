-- Card Manager system database: the web sessions that CMAutomation opens for each job.
CREATE TABLE dbo.WebSession (
    [UID] bigint IDENTITY(1,1) NOT NULL,
    [GUID] uniqueidentifier NOT NULL,
    [OperatorID] varchar(20) NULL,
    [CompanyLetter] varchar(2) NULL,
    [CompanyKey] varchar(500) NULL,
    [Parameters] varchar(max) NULL,
    [Connected] datetime NULL,
    [LastAccess] datetime NULL,
    [Host] varchar(50) NULL,
    [Active] bit NULL
);
