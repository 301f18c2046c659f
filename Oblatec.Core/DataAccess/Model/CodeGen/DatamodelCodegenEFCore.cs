/*
 * Writes C# source for Entity Framework Core entity classes from a Datamodel. GenerateDTOs writes
 * the usings and one namespace block, then calls CreateDTO once per table in model order.
 * CreateDTO writes the class header, the column properties through AddColumn, and extra members
 * chosen by project association, base class and updateability. All output goes into one
 * StringBuilder passed down the calls, so each helper appends at the current end and the call
 * order is the order of the generated file.
 */
using System.Text;
using Oblatec.Core.Utils;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public class DatamodelCodegenEFCore
    {
        public static string GenerateDTOs(Datamodel model, string @namespace = "Oblatec.Core.DataAccess")
        {
            var sb = new StringBuilder();
            sb.AppL("using System;");
            sb.AppL("using System.ComponentModel.DataAnnotations;");
            sb.AppL("using System.ComponentModel.DataAnnotations.Schema;");
            sb.AppL("using Newtonsoft.Json;");
            sb.AppL("using Newtonsoft.Json.Linq;");
            sb.AppL("using Oblatec.Core.DataAccess.Entities;");
            sb.AppL("");
            sb.AppL("namespace " + @namespace);
            // Literal braces are written doubled in every AppL call here, with or without format
            // arguments; new lines must follow the same form.
            sb.AppL("{{");

            foreach (var table in model.Tables)
            {
                CreateDTO(sb, table);
                sb.AppL("");
            }

            sb.AppL("}}");
            return sb.ToString();
        }

        static void CreateDTO(StringBuilder sb, Datamodel.Table table)
        {
            // The Table attribute maps to FullName, while the class itself is named by the short
            // Name.
            sb.AppL("    [Table(\"{0}\")]", table.FullName);
            sb.AppL("    public partial class " + table.Name + " : " + table.ClassInheritsFrom);
            sb.AppL("    {{");
            // An entity class gets a constructor that sets EClass to its own class name, so a
            // table "Order" gets EClass = "Order".
            if (table.IsEntity)
                sb.AppL(
@"        public {0}()
        {{
            EClass = ""{0}"";
        }}", table.Name);

            Datamodel.Column key = table.Columns[0];
            for (int i = 0; i < table.Columns.Count; i++)
            {
                var column = table.Columns[i];
                // Shared columns are left out of every category except "Raw". If the first column
                // is skipped this way, the [Key] and identity attributes below are never written
                // for that class.
                if (column.Database.IsShared && table.TableCategory != "Raw")
                    continue;
                // The first column is treated as the key, except that "Associated" tables get no
                // [Key] attribute.
                if (i == 0)
                {
                    if (table.TableCategory != "Associated")
                        sb.AppL("        [Key]");
                    // A BIGINT first column is marked as database-generated, matching the sequence
                    // the Oracle generator creates for BIGINT first columns.
                    if (column.Database.Type == "BIGINT")
                        sb.AppL("        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]");
                }
                AddColumn(sb, column, table);
            }

            if (table.ProjectAssocation == "Single")
            {
                sb.AppL("        [StringLength(30)]");
                sb.AppL("        [Column(TypeName = \"VARCHAR(30)\")]");
                sb.AppL("        public string ProjectID {{ get; set; }}");
            }

            // IDataRow classes get empty CreatedAudit and ModifiedAudit bodies, so audit calls on
            // them do nothing.
            if (table.ClassInheritsFrom == "IDataRow")
            {
                sb.AppL("");
                sb.AppL("        public void CreatedAudit(CurrentUser currentUser)");
                sb.AppL("        {{");
                sb.AppL("        }}");
                sb.AppL("");
                sb.AppL("        public void ModifiedAudit(CurrentUser currentUser)");
                sb.AppL("        {{");
                sb.AppL("        }}");
            }

            // Only updateable BasicEntity classes get the version and modified-audit properties.
            // CreatedDate, CreatedUtc and CreatedBy are not written by this generator.
            if(table.ClassInheritsFrom == "BasicEntity" && table.IsUpdateable)
            {
                sb.AppL("");
                sb.AppL("        [Required]");
                sb.AppL("        public int Version {{ get; set; }}");

                sb.AppL("        [Required]");
                sb.AppL("        public DateTime ModifiedDate {{ get; set; }}");
                
                sb.AppL("        [Required]");
                sb.AppL("        public DateTime ModifiedUtc {{ get; set; }}");

                sb.AppL("        [Required]");
                sb.AppL("        public string ModifiedBy {{ get; set; }}");

                sb.AppL("");
                sb.AppL("        public override void CreatedAudit(CurrentUser currentUser)");
                sb.AppL("        {{");

                sb.AppL("            CreatedDate = Now.Date;");
                sb.AppL("            CreatedUtc = Now.Utc;");
                sb.AppL("            CreatedBy = currentUser.ID;");

                // Modified values are copied from the created ones, so a new row starts with equal
                // created and modified stamps.
                sb.AppL("            ModifiedDate = CreatedDate;");
                sb.AppL("            ModifiedUtc = CreatedUtc;");
                sb.AppL("            ModifiedBy = currentUser.ID;");
                sb.AppL("        }}");
            }

            sb.AppL("    }}");
        }

        static void AddColumn(StringBuilder sb, Datamodel.Column column, Datamodel.Table table)
        {
            // A JSON column becomes two properties: the stored string, hidden from JSON
            // serialization, and an unmapped JRaw wrapper serialized under the ToLowerFirst form
            // of the name. A column "Settings" gives Settings plus SettingsJson, and a null
            // Settings reads back as the JSON literal null. JSON columns never get the nullable
            // operator.
            if (column.Database.Type == "JSON")
            {
                sb.AppL("        [JsonIgnore]");
                sb.AppL("        [Column(TypeName = \"NVARCHAR(MAX)\")]");
                sb.AppL("        public {0} {1} {{ get; set; }}", column.ClrType, column.Name);
                sb.AppL("");
                sb.AppL("        [NotMapped]");
                sb.AppL("        [JsonProperty(\"{0}\")]", column.Name.ToLowerFirst());
                sb.AppL("        public JRaw {0}Json {{ get {{ return {0} == null ? new JRaw(\"null\") : new JRaw({0}); }} set {{ {0} = value.ToString(); }} }}", column.Name);
            }
            else
            {
                // Length attributes apply only to string types with a size other than MAX. Size
                // "50" on a VARCHAR column gives [StringLength(50)] and a column type of
                // SqlServerType followed by "(50)"; other string types get only the length.
                if (!string.IsNullOrEmpty(column.Database.Size) && column.Database.Size != "MAX" && column.Database.IsStringType)
                {
                    sb.AppL("        [StringLength({0})]", column.Database.Size);
                    switch (column.Database.Type)
                    {
                        case "VARCHAR":
                        case "NVARCHAR":
                        case "CHAR":
                            sb.AppL("        [Column(TypeName = \"{0}{1}\")]", column.Database.SqlServerType, "(" + column.Database.Size + ")");
                            break;
                    }
                }
                if (!column.Database.AllowNull)
                    sb.AppL("        [Required]");
                var columnName = column.Name;
                // C# does not let a member share its enclosing type's name, so table "Note" with
                // column "Note" gets property NoteProp, and the Column attribute keeps the
                // database name "Note".
                if (column.Name == table.Name)
                {
                    columnName += "Prop";
                    sb.AppL("        [Column(\"{0}\")]", column.Name);
                }
                // NullableOperator is appended straight after the CLR type name.
                sb.AppL("        public {0}{1} {2} {{ get; set; }}", column.ClrType, column.Database.NullableOperator, columnName);
            }
        }
    }
}
