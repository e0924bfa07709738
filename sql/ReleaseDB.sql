CREATE TABLE dbo.ProjectConfig (
    Id int IDENTITY(1,1) NOT NULL,
    Name nvarchar(200) NOT NULL,
    RepositoryUrl nvarchar(500) NOT NULL,
    RepositoryPath nvarchar(500) NULL,
    LocalPath nvarchar(500) NOT NULL,
    NetCore smallint NOT NULL DEFAULT 0,
    SysStatus smallint NOT NULL DEFAULT 1
);
CREATE TABLE dbo.ProjectRelease (
    Id int IDENTITY(1,1) NOT NULL,
    CsprojPath nvarchar(500) NOT NULL,
    ReleaseName nvarchar(200) NOT NULL,
    ReleaseType smallint NOT NULL DEFAULT 0,
    ServicePort int NOT NULL DEFAULT 0,
    LocalTest nvarchar(500) NULL,
    StartRunDLL nvarchar(200) NULL,
    SysStatus smallint NOT NULL DEFAULT 1
);
CREATE TABLE dbo.PostCommit (
    Id int IDENTITY(1,1) NOT NULL,
    RepositoryPath nvarchar(500) NULL,
    Revision int NOT NULL,
    Author nvarchar(100) NULL,
    LogMessage nvarchar(4000) NULL,
    PostTime datetime NULL,
    Status smallint NOT NULL DEFAULT 0,
    CommitType smallint NOT NULL DEFAULT 0,
    FileCount int NOT NULL DEFAULT 0,
    ConfigId int NOT NULL DEFAULT 0,
    ErrorMessage nvarchar(1000) NULL
);
CREATE TABLE dbo.PostCommitFile (
    Id int NOT NULL,
    FilePath nvarchar(500) NOT NULL,
    Revision int NOT NULL,
    Time datetime NULL
);
CREATE TABLE dbo.UserInfo (
    Id int IDENTITY(1,1) NOT NULL,
    SVNName nvarchar(100) NOT NULL,
    RealName nvarchar(100) NOT NULL
);
CREATE TABLE dbo.IncreaseCode (
    Id int IDENTITY(1,1) NOT NULL,
    IncreaseGuid uniqueidentifier NOT NULL,
    HappenDate datetime NOT NULL
);
