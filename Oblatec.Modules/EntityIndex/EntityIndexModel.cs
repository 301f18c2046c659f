/*
 * Holds two constant strings: a plain-text listing of the Entity and EntityAttribute views with
 * each column's SQL type, and an SQL text.
 */
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;
using System.Data.Common;

namespace Oblatec.Modules.EntityIndex
{
    public class EntityIndexModel
    {
        /// <summary>
        /// EntityAttribute repeats the URI, ID and EntityClass keys of Entity and adds a Name with
        /// typed value columns for an ID, text, a decimal and a date.
        /// </summary>
        public const string Description = @"
VIEW: Entity
  URI VARCHAR(100)
  ID VARCHAR(30)
  EntityClass VARCHAR(30)
  CreatedDate DATE
  CreatedBy VARCHAR(30)
  ModifiedDate DATE
  ModifiedBy VARCHAR(30)
  Name NVARCHAR(100)
  OriginURI NVARCHAR(100)
  Type VARCHAR(30)
  Status VARCHAR(30)
  Description NVARCHAR(100)
  DepartmentID VARCHAR(30)
  UserID VARCHAR(30)

VIEW: EntityAttribute
  URI VARCHAR(100)
  ID VARCHAR(30)
  EntityClass VARCHAR(30)
  Name VARCHAR(30)
  ValueID VARCHAR(30)
  ValueText NVARCHAR(100)
  ValueDecimal DECIMAL(18,4)
  ValueDate DATE

";

        public const string SQL = @"
";
    }
}
