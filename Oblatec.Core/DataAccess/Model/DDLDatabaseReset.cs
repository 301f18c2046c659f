/*
 * Holds T-SQL scripts as string constants. Three remove schema objects, and one builds the
 * identity and OpenIddict tables with their foreign keys. Steps are divided by
 * SQL_STATEMENT_SEPARATOR lines, which are not T-SQL, so the text has to be cut at those markers
 * before SQL Server receives it. In both table-removal scripts, foreign keys go before tables,
 * because SQL Server refuses to drop a table that a foreign key still references.
 */
namespace Oblatec.Core.DataAccess.Model
{
    /**
     * SQL to wipe the database clean
     */
    public class DDLDatabaseReset
    {
        public const string DropAllTablesTest = @"
while(exists(select 1 from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where CONSTRAINT_TYPE='FOREIGN KEY'))
begin
 declare @sql nvarchar(2000)
 SELECT TOP 1 @sql=('ALTER TABLE ' + TABLE_SCHEMA + '.[' + TABLE_NAME
 + '] DROP CONSTRAINT [' + CONSTRAINT_NAME + ']')
 FROM information_schema.table_constraints
 WHERE CONSTRAINT_TYPE = 'FOREIGN KEY'
 exec (@sql)
 PRINT @sql
end
SQL_STATEMENT_SEPARATOR

while(exists(select 1 from INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'))
begin
 declare @sql nvarchar(2000)
 SELECT TOP 1 @sql=('DROP TABLE ' + TABLE_SCHEMA + '.[' + TABLE_NAME
 + ']')
 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'
exec (@sql)
 PRINT @sql
end
SQL_STATEMENT_SEPARATOR
IF EXISTS (SELECT 1 FROM sys.fulltext_catalogs WHERE [name] = 'freetext_catalog')
BEGIN
DROP FULLTEXT CATALOG freetext_catalog
END
SQL_STATEMENT_SEPARATOR
IF EXISTS (SELECT * FROM sysobjects WHERE NAME='FreeTextSearch' AND xtype='U')
BEGIN
DROP TABLE FreeTextSearch;
END
";

        /// <summary>
        /// Drops views one per pass in the same way, but only views in the dbo schema; views in
        /// other schemas remain. The script has no separator, so it runs as a single batch.
        /// </summary>
        public const string DropAllViewsTest = @"
while(exists(select 1 from INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'VIEW' AND TABLE_SCHEMA = 'dbo' ))
begin
 declare @sql nvarchar(2000)
 SELECT TOP 1 @sql=('DROP VIEW ' + TABLE_SCHEMA + '.[' + TABLE_NAME
 + ']')
 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'VIEW' AND TABLE_SCHEMA = 'dbo'
exec (@sql)
 PRINT @sql
end
";

        /// <summary>
        /// A fast-forward cursor over REFERENTIAL_CONSTRAINTS drops every foreign key, running each
        /// ALTER TABLE through sp_executesql. The table name carries no schema prefix, so it
        /// resolves against the caller's default schema. The cursor has no name filter, so the
        /// tables kept in the next step lose their foreign keys as well. sp_MSforeachtable then
        /// runs DROP TABLE on each user table that matches none of the patterns. The underscore in
        /// 'MD_%' and 'RLS_%' is a LIKE wildcard, so a table named MDX is also kept. Doubled quotes
        /// are verbatim-string escapes for one double quote.
        /// </summary>
        public const string DropAllTables = @"
DECLARE @Sql NVARCHAR(500) DECLARE @Cursor CURSOR

SET @Cursor = CURSOR FAST_FORWARD FOR
SELECT DISTINCT sql = 'ALTER TABLE [' + tc2.TABLE_NAME + '] DROP [' + rc1.CONSTRAINT_NAME + ']'
FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc1
LEFT JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc2 ON tc2.CONSTRAINT_NAME =rc1.CONSTRAINT_NAME

OPEN @Cursor FETCH NEXT FROM @Cursor INTO @Sql

WHILE (@@FETCH_STATUS = 0)
BEGIN
Exec SP_EXECUTESQL @Sql
FETCH NEXT FROM @Cursor INTO @Sql
END

CLOSE @Cursor DEALLOCATE @Cursor
SQL_STATEMENT_SEPARATOR

EXEC sp_MSforeachtable
 @command1 = ""DROP TABLE ?"",
 @whereand = ""AND o.name NOT LIKE 'AspNet%' AND o.name NOT LIKE 'OpenIddict%' AND o.name NOT LIKE 'MD_%' AND o.name NOT LIKE 'RLS_%'""
SQL_STATEMENT_SEPARATOR
";



        /// <summary>
        /// Creates the identity tables, adds their foreign keys, then creates the OpenIddict
        /// tables. Each key is added only after both of its tables exist, which is why
        /// OpenIddictTokens follows OpenIddictAuthorizations. WITH CHECK validates existing rows,
        /// and the next CHECK CONSTRAINT enables the key. The identity keys cascade, so deleting a
        /// user removes its claims, logins and role links; AspNetUserTokens has no foreign key. The
        /// OpenIddict keys don't cascade, so deleting an application that still has authorizations
        /// or tokens fails. End is bracketed because END is a reserved word.
        /// </summary>
        public const string AspNetUserManagement = @"
CREATE TABLE AspNetRoleClaims(
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ClaimType nvarchar(max) NULL,
	ClaimValue nvarchar(max) NULL,
	RoleId nvarchar(450) NOT NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetRoles(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	ConcurrencyStamp nvarchar(max) NULL,
	Name nvarchar(256) NULL,
	NormalizedName nvarchar(256) NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserClaims(
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ClaimType nvarchar(max) NULL,
	ClaimValue nvarchar(max) NULL,
	UserId nvarchar(450) NOT NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserLogins(
	LoginProvider nvarchar(450) NOT NULL,
	ProviderKey nvarchar(450) NOT NULL,
	ProviderDisplayName nvarchar(max) NULL,
	UserId nvarchar(450) NOT NULL,
 CONSTRAINT PK_AspNetUserLogins PRIMARY KEY CLUSTERED 
(
	LoginProvider ASC,
	ProviderKey ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserRoles(
	UserId nvarchar(450) NOT NULL,
	RoleId nvarchar(450) NOT NULL,
 CONSTRAINT PK_AspNetUserRoles PRIMARY KEY CLUSTERED 
(
	UserId ASC,
	RoleId ASC
)
)

SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUsers(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	AccessFailedCount int NOT NULL,
	ConcurrencyStamp nvarchar(max) NULL,
	Email nvarchar(256) NULL,
	EmailConfirmed bit NOT NULL,
	LockoutEnabled bit NOT NULL,
	LockoutEnd datetimeoffset(7) NULL,
	NormalizedEmail nvarchar(256) NULL,
	NormalizedUserName nvarchar(256) NULL,
	PasswordHash nvarchar(max) NULL,
	PhoneNumber nvarchar(max) NULL,
	PhoneNumberConfirmed bit NOT NULL,
	SecurityStamp nvarchar(max) NULL,
	TwoFactorEnabled bit NOT NULL,
	UserName nvarchar(256) NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserTokens(
	UserId nvarchar(450) NOT NULL,
	LoginProvider nvarchar(450) NOT NULL,
	Name nvarchar(450) NOT NULL,
	Value nvarchar(max) NULL,
 CONSTRAINT PK_AspNetUserTokens PRIMARY KEY CLUSTERED 
(
	UserId ASC,
	LoginProvider ASC,
	Name ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetRoleClaims  WITH CHECK ADD  CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId FOREIGN KEY(RoleId)
REFERENCES AspNetRoles (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetRoleClaims CHECK CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserClaims  WITH CHECK ADD  CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserClaims CHECK CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserLogins  WITH CHECK ADD  CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserLogins CHECK CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles  WITH CHECK ADD  CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId FOREIGN KEY(RoleId)
REFERENCES AspNetRoles (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles CHECK CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles  WITH CHECK ADD  CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles CHECK CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictApplications(
	Id nvarchar(450) NOT NULL,
	ClientId nvarchar(450) NULL,
	ClientSecret nvarchar(max) NULL,
	DisplayName nvarchar(max) NULL,
	LogoutRedirectUri nvarchar(max) NULL,
	RedirectUri nvarchar(max) NULL,
	Type nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictApplications PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictAuthorizations(
	Id nvarchar(450) NOT NULL,
	ApplicationId nvarchar(450) NULL,
	Scope nvarchar(max) NULL,
	Subject nvarchar(max) NULL,
    Status nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictAuthorizations PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictAuthorizations  WITH CHECK ADD  CONSTRAINT FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId FOREIGN KEY(ApplicationId)
REFERENCES OpenIddictApplications (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictAuthorizations CHECK CONSTRAINT FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictScopes(
	Id nvarchar(450) NOT NULL,
	Description nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictScopes PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictTokens(
	Id nvarchar(450) NOT NULL,
	ApplicationId nvarchar(450) NULL,
	AuthorizationId nvarchar(450) NULL,
	Subject nvarchar(max) NULL,
	Type nvarchar(max) NULL,
    Status nvarchar(max) NULL,
    Hash nvarchar(max) NULL,
    Ciphertext nvarchar(max) NULL,
    Start datetimeoffset(7) NULL,
    [End] datetimeoffset(7) NULL,
 CONSTRAINT PK_OpenIddictTokens PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens  WITH CHECK ADD  CONSTRAINT FK_OpenIddictTokens_OpenIddictApplications_ApplicationId FOREIGN KEY(ApplicationId)
REFERENCES OpenIddictApplications (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens CHECK CONSTRAINT FK_OpenIddictTokens_OpenIddictApplications_ApplicationId
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens  WITH CHECK ADD  CONSTRAINT FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId FOREIGN KEY(AuthorizationId)
REFERENCES OpenIddictAuthorizations (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens CHECK CONSTRAINT FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId
SQL_STATEMENT_SEPARATOR
";

    }
}
