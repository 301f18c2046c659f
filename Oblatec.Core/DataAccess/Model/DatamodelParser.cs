/*
 * Builds a Datamodel from a line-oriented text description. The tokenizer yields one token list
 * per line, and Parse walks them as a small state machine in which GROUP:, TABLE: and VIEW: lines
 * open a new context and later lines add options, columns or view SQL to the current table or
 * view. After all lines are read, ValidateModel collects every error and throws them together;
 * only then does PostProcessModel fill defaults, prefix unresolved foreign keys with the app
 * prefix and append project link tables. An optional lookup model supplies extra tables that
 * foreign keys may name but that are not part of the result. The extension methods at the end read
 * tagged tokens such as PK or FK:Customer off a line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pluralize.NET.Core;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess;

namespace Oblatec.Core.DataAccess.Model
{
    public class DatamodelParser
    {
        private readonly Datamodel _model;
        private readonly string _modelDescription;
        private readonly Datamodel _lookupModel;
        private readonly string _appPrefix;

        /// <summary>
        /// Each call uses a fresh parser, so no state carries over between models.
        /// </summary>
        public static Datamodel Parse(string modelDescription, Datamodel lookupModel = null, string appPrefix = null)
        {
            var parser = new DatamodelParser(modelDescription, lookupModel, appPrefix);
            return parser.Parse();
        }

        private readonly Regex _regexpSchemaAndTable = new Regex(@"^(\w+)\.(\w+)$");

        /// <summary>
        /// In None or Group context, lines that are not GROUP:, TABLE: or VIEW: headers fall
        /// through every branch and are ignored.
        /// </summary>
        private enum CurrentContext
        {
            None,
            Group,
            Table,
            View
        }

        private DatamodelParser(string modelDescription, Datamodel lookupModel = null, string appPrefix = null)
        {
            _model = new Datamodel();
            _lookupModel = lookupModel;
            _appPrefix = appPrefix;
            _modelDescription = modelDescription;
        }

        private Datamodel Parse()
        {
            var tokenizer = new DatamodelTokenizer(_modelDescription);
            string currentGroup = null;
            Datamodel.Table currentTable = null;
            Datamodel.View currentView = null;
            var currentContext = CurrentContext.None;

            foreach (var tokens in tokenizer.TokenLines)
            {
                if (tokens.Count < 1) { continue; }

                // Headers are matched on the first token, case-sensitively; the group name from
                // the second token applies to every later table and view until the next GROUP:
                // line.
                if (tokens[0].Text == "GROUP:")
                {
                    currentContext = CurrentContext.Group;
                    currentTable = null;
                    currentGroup = tokens[1].Text;
                }
                else if (tokens[0].Text == "TABLE:")
                {
                    // A TABLE: line must come after some GROUP: line, because InitializeTable
                    // reads the group name's length.
                    currentContext = CurrentContext.Table;
                    currentTable = InitializeTable(tokens, currentGroup);
                    _model.Tables.Add(currentTable);
                }
                else if (tokens[0].Text == "VIEW:")
                {
                    currentContext = CurrentContext.View;
                    currentView = InitializeView(tokens, currentGroup);
                    _model.Views.Add(currentView);
                }
                else if (currentContext == CurrentContext.Table)
                {
                    // Inside a table, a first token ending in a colon is an option line; anything
                    // else declares or amends a column.
                    if (tokens[0].Text.EndsWith(":"))
                    {
                        AddTableOptions(currentTable, tokens);
                    }
                    else
                    {
                        AddColumn(currentTable, tokens);
                    }
                }
                else if (currentContext == CurrentContext.View)
                {
                    if (tokens[0].Text.EndsWith(":"))
                    {
                        AddViewOptions(currentView, tokens);
                    }
                    else
                    {
                        // Each SQL line is rebuilt from its tokens joined by single spaces, so
                        // original spacing within the line is not kept.
                        currentView.SqlView += string.Join(" ", tokens.Select(l => l.Text)) + "\n";
                    }
                }
            }

            // Validation runs before post-processing, so it sees foreign keys as written, and the
            // link tables added later are never validated.
            ValidateModel();
            PostProcessModel();
            return _model;
        }

        private void PostProcessModel()
        {
            // FK targets are looked up in both models, by name ignoring case.
            var allTables = new List<Datamodel.Table>(_model.Tables);

            if (_lookupModel != null) { allTables.AddRange(_lookupModel.Tables); }

            var intermediateTables = new List<Datamodel.Table>();

            foreach (var table in _model.Tables)
            {
                // FKs to tables found neither in this model nor in the lookup model get the app prefix
                var invalidFKs = table.Columns.Where(c => c.Database.ForeignKeyTo != null && !allTables.Any(t => t.Name.Equals(c.Database.ForeignKeyTo, StringComparison.OrdinalIgnoreCase)));

                foreach (var invalidFK in invalidFKs)
                {
                    // With prefix crm, an FK to Contact that matches no table becomes crm_Contact;
                    // with a null prefix it becomes _Contact.
                    invalidFK.Database.ForeignKeyTo = _appPrefix + "_" + invalidFK.Database.ForeignKeyTo;
                }

                // When neither a Create nor a View list is given, shared and JSON columns are left
                // out. Update then reuses the same list instance, so changing one list changes the
                // other.
                if (!table.Create.Any())
                {
                    table.Create = table.Columns.Where(c => !c.Database.IsShared && c.Database.Type != "JSON")
                        .Select(c => c.Name).ToList();
                }

                if (table.Update == null) { 
                    table.Update = table.Create;
                }

                // Label defaults to the table name when none was given.
                if (string.IsNullOrWhiteSpace(table.Label)) { 
                    table.Label = table.Name;
                }

                // These categories end with empty access scopes whatever Read: or Write: lines
                // set.
                switch (table.TableCategory)
                {
                    case "ResultEntity":
                    case "Associated":
                    case "Raw":
                        table.ReadAccessScope = string.Empty;
                        table.WriteAccessScope = string.Empty;
                        break;
                }

                switch (table.ProjectAssocation)
                {
                    // Multi adds a separate link table named after this one, e.g. Order yields
                    // Order_Project, holding ProjectID with FK to Project and EntityID with FK to
                    // this table, marked as master ID.
                    case "Multi":
                        var multiToMultiAssocTable = new Datamodel.Table(table.Name + "_Project")
                        {
                            Group = table.Group, 
                            TableCategory = "Associated",
                            ReadAccessScope = "None",
                            WriteAccessScope = "None",
                            IsUpdateable = true,
                            DoAudit = true,
                            ClassInheritsFrom = "AssociatedRecord",
                            IsRaw = false
                        };

                        multiToMultiAssocTable.CreateSharedColumns();

                        multiToMultiAssocTable.Columns.Add(new Datamodel.Column(multiToMultiAssocTable, "ProjectID", "VARCHAR(30)", false, false, false, "Project", false));

                        var entityIdColumn = new Datamodel.Column(multiToMultiAssocTable, "EntityID", "VARCHAR(30)", false, false, false, table.Name, false);
                        entityIdColumn.Database.IsMasterID = true;
                        multiToMultiAssocTable.Columns.Add(entityIdColumn);

                        // Collected and appended after the loop, since adding to _model.Tables
                        // while it is being enumerated would throw.
                        intermediateTables.Add(multiToMultiAssocTable);
                        break;
                    case "Single":
                        // Single adds ProjectID straight to the table; this happens after Create
                        // was filled, so a defaulted Create list does not include it.
                        table.Columns.Add(new Datamodel.Column(table, "ProjectID", "VARCHAR(30)", true, true, false, "Project", false));
                        break;
                }

            }

            _model.Tables.AddRange(intermediateTables);
        }

        private void AddTableOptions(Datamodel.Table table, List<DatamodelTokenizer.Token> line)
        {
            // Option names are matched ignoring case.
            switch (line[0].Text.ToLowerInvariant())
            {
                case "read:":
                    // The tokens after the option are joined with no separator, e.g. tokens Admin,
                    // and User give Admin,User.
                    table.ReadAccessScope = string.Join("", line.Skip(1).Select(l => l.Text));
                    break;
                case "write:":
                    table.WriteAccessScope = string.Join("", line.Skip(1).Select(l => l.Text));
                    break;
                case "description:":
                    table.Description = line[1].Text;
                    break;
                case "label:":
                    table.Label = line[1].Text;
                    break;
                case "view:":
                    // Values splits the remaining tokens on commas, trims and drops empty parts,
                    // e.g. tokens Name, and Code give [Name, Code].
                    table.View = line.Values();
                    break;
                case "create:":
                    table.Create = line.Values();
                    break;
                case "update:":
                    table.Update = line.Values();
                    break;
                case "id:":
                    table.IDPrefix = line[1].Text;
                    // An optional third token sets the minimum digits, e.g. ID: CUS 5; a
                    // non-numeric third token is ignored.
                    if (line.Count > 2 && int.TryParse(line[2].Text, out var minDigits))
                    {
                        table.IDMinDigits = minDigits;
                    }
                    break;
                case "status:":
                    table.Status = line.Values().ToArray();
                    break;
                default: throw new Exception("Unrecognized in datamodel: " + line[0]);
            }
        }

        private Datamodel.Table InitializeTable(List<DatamodelTokenizer.Token> line, string currentGroup)
        {
            // The second token is the table name.
            var table = new Datamodel.Table(line[1].Text)
            {
                Group = currentGroup
            };

            // Group, one separator and name must fit 64 characters: group Sales (5) allows table
            // names up to 58 characters.
            if (currentGroup.Length + 1 + table.Name.Length > 64) throw new Exception("Table name too long: " + table.Name);

            // NoAudit also makes the table non-updateable, not only unaudited.
            table.IsUpdateable = !line.Has("NoUpdates") && !line.Has("NoAudit");
            table.IsRaw = line.Has("Raw");

            // The third token is the category.
            if (line.Count < 3) throw new Exception("Table has no category: " + table.Name);

            table.TableCategory = line[2].Text;
            table.DoAudit = !line.Has("NoAudit");
            table.IsInEntityIndex = line.Has("EntityIndex");

            if (!string.IsNullOrEmpty(_appPrefix))
            {
                table.AppPrefix = _appPrefix;
            }

            var projectStr = line.Value("Project");

            if (projectStr != null)
            {
                // Stored as Multi or Single whatever its case, as every reader compares it so.
                table.ProjectAssocation = new[] { "Multi", "Single" }.FirstOrDefault(p => p.Equals(projectStr, StringComparison.OrdinalIgnoreCase)) ?? projectStr;
            }

            // The category picks the base class; anything not listed here and not starting with
            // Associated throws.
            switch (table.TableCategory)
            {
                case "PrimaryEntity":
                case "BasicEntity":
                case "ResultEntity":
                    table.ClassInheritsFrom = table.TableCategory;
                    break;
                case "Raw":
                    table.ClassInheritsFrom = "IDataRow";
                    break;
                default:
                    if (table.TableCategory.StartsWith("Associated"))
                    {
                        table.ClassInheritsFrom = "AssociatedRecord";

                        // A master part adds a master ID column, e.g. Associated:Customer adds
                        // CustomerID with FK to Customer, and Associated:Customer:OwnerRef names
                        // that column OwnerRef instead.
                        if (table.TableCategory.Contains(":"))
                        {
                            var parts = table.TableCategory.Split(":");
                            var masterIdColumn = parts[1] + "ID";

                            if (parts.Length == 3)
                            {
                                masterIdColumn = parts[2];
                            }

                            var masterColumn = new Datamodel.Column(table, masterIdColumn, "VARCHAR(30)", false, false, false, parts[1], false);
                            masterColumn.Database.IsMasterID = true;
                            table.Columns.Add(masterColumn);
                        }

                        // Normalized so later checks compare against plain Associated.
                        table.TableCategory = "Associated";
                    }
                    else
                    {
                        throw new Exception("Invalid table category: " + table.TableCategory);
                    }

                    break;
            }

            // Runs after category handling, so an Associated master column is already in Columns.
            table.CreateSharedColumns();

            if (line.Has("AllowDuplicateNames"))
            {
                // Requires a Name column on the table at this point; a later column line for Name
                // sets Unique again from its own tags.
                var nameColumn = table.FindColumn("Name");
                nameColumn.Database.Unique = false;
            }

            return table;
        }

        private Datamodel.View InitializeView(List<DatamodelTokenizer.Token> line, string currentGroup)
        {
            var view = new Datamodel.View() { Name = line[1].Text, Group = currentGroup };

            // Same 64-character rule as for tables.
            if (currentGroup.Length + 1 + view.Name.Length > 64) throw new Exception("View name too long: " + view.Name);

            return view;
        }

        private void AddViewOptions(Datamodel.View view, List<DatamodelTokenizer.Token> line)
        {
            // Unlike table options, only the exact, case-sensitive Read: is accepted.
            switch (line[0].Text)
            {
                case "Read:":
                    view.ReadAccessScope = string.Join("", line.Skip(1).Select(l => l.Text));
                    break;
                default: throw new Exception("Unrecognized in datamodel: " + line[0]);
            }
        }

        private void AddColumn(Datamodel.Table currentTable, List<DatamodelTokenizer.Token> line)
        {
            // Nullability is read only from the single NOTNULL token, so any NOT token is refused.
            if (line.Any(t => t.Text == "NOT"))
            {
                throw new Exception("NOT NULL must be replaced by NOTNULL");
            }

            var columnName = line[0].Text;

            // A name already present, ignoring case (e.g. a shared column or the Associated master
            // column), is not recreated: its type, nullability, key and FK stay, and only the
            // attributes below are set.
            var column = currentTable.Columns.SingleOrDefault(x => x.NameLC == columnName.ToLowerInvariant());

            if (column == null)
            {
                // Add new column
                string columnType;
                var fkColumn = line.Value("FK");

                // FK and MasterID columns are always VARCHAR(30), so they need no type token;
                // otherwise the second token must be the type.
                if (!string.IsNullOrEmpty(fkColumn) || line.Has("MasterID"))
                {
                    columnType = "VARCHAR(30)";
                }
                else
                {
                    if (line.Count < 2 || line[1].Text == "NOTNULL") throw new UserMessageException(ErrorCode.INPUT_MISSING, "Missing data type: " + string.Join(" ", line), "");

                    columnType = line[1].Text;
                }

                // Nullable unless a NOTNULL token appears anywhere on the line; PK is read with
                // Has, so a PK:... token also counts.
                column = new Datamodel.Column(currentTable, columnName, columnType, !line.Any(t => t.Text == "NOTNULL"), false, line.Has("PK"), fkColumn, false);
                currentTable.Columns.Add(column);
            }

            // Each attribute is reassigned from this line alone, so a redeclared column loses
            // values not repeated here, e.g. an earlier Unique flag is cleared unless Unique
            // appears again.
            column.AdditionalOwner = line.Has("Owner");
            column.Label = line.Value("Label");
            column.Description = line.Value("Description");
            column.UI.Options = line.Value("Form:Options");
            column.Database.IsMasterID = line.Has("MasterID");
            column.IsAlwaysVisible = line.Has("AlwVis");
            column.DefaultValue = line.Value("Default");
            column.RequireAuditEvent = line.Has(nameof(Datamodel.Column.RequireAuditEvent));
            column.Database.UpgradeDefaultValue = line.Value("UpgradeDefault");
            column.Searchable = line.Has(nameof(Datamodel.Column.Searchable));
            column.Database.CreateIndex = line.Has("Index");
            column.Database.Unique = line.Has("Unique");
            column.ReadOnly = line.Has(nameof(Datamodel.Column.ReadOnly));

            // Editor changes only when the tag is present, so an earlier value survives otherwise.
            if (line.Has("Form:Editor"))
            {
                column.UI.Editor = line.Value("Form:Editor");
            }
        }

        private void ValidateModel()
        {
            // Errors from all tables are gathered and thrown as one exception, joined by newlines.
            var errors = new List<string>();

            foreach (var table in _model.Tables)
            {
                ValidateTable(table, errors);
            }

            if (errors.Any())
            {
                throw new Exception(string.Join('\n', errors));
            }
        }

        private void ValidateTable(Datamodel.Table table, List<string> errors)
        {
            // Rebuilt for each table and includes the lookup model's tables.
            var allTables = new List<Datamodel.Table>(_model.Tables);

            if (_lookupModel != null) { allTables.AddRange(_lookupModel.Tables); }

            foreach (var column in table.Columns.Where(x => !string.IsNullOrWhiteSpace(x.Database.ForeignKeyTo)))
            {
                // An FK passes if it names a table directly or with the app prefix and underscore
                // added, matching the rewrite in PostProcessModel.
                if (!allTables.Any(x =>
                    x.Name.Equals(column.Database.ForeignKeyTo, StringComparison.OrdinalIgnoreCase)
                    || x.Name.Equals(_appPrefix + "_" + column.Database.ForeignKeyTo, StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add("Column " + column.Name + " in table " + table.Name + " is foreign key to non-existing table " + column.Database.ForeignKeyTo);
                }
            }

            foreach (var additionalOwner in table.Columns.Where(x => x.AdditionalOwner))
            {
                // An Owner column must have its FK set to User, ignoring case.
                if (!"User".Equals(additionalOwner.Database.ForeignKeyTo, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add("FK must be User when Owner is set on column " + additionalOwner.Name + " in table " + table.Name);
                }
            }
            
            // Project values other than Multi or Single are kept unchanged by InitializeTable and
            // are caught here.
            if (!string.IsNullOrEmpty(table.ProjectAssocation) && !table.ProjectAssocation.Equals("Multi", StringComparison.OrdinalIgnoreCase) &&
                !table.ProjectAssocation.Equals("Single", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("Invalid value for Project:" + table.ProjectAssocation + ". Must be Project:Multi or Project:Single.");
            }

            // Duplicate columns
            var columns = new List<string>();

            // Names are compared exactly here, with case.
            foreach (var column in table.Columns)
            {
                if (columns.Contains(column.Name))
                {
                    errors.Add("Duplicate column " + column.Name + " in table " + table.Name);
                }

                columns.Add(column.Name);
            }

            // PrimaryEntity tables need both an ID: and a Description: line.
            if (table.TableCategory == "PrimaryEntity")
            {
                if (string.IsNullOrWhiteSpace(table.IDPrefix))
                {
                    errors.Add("Missing ID spec for table " + table.Name);
                }

                if (string.IsNullOrWhiteSpace(table.Description))
                {
                    errors.Add("Missing description for table " + table.Name);
                }
            }

            if (table.TableCategory == "Associated")
            {
                var masterIDs = table.Columns.Where(c => c.Database.IsMasterID).ToList();

                // Exactly one master ID column is required, whether it came from the category or a
                // MasterID tag.
                if (masterIDs.Count() != 1)
                {
                    errors.Add("Invalid MasterID tag(s) for table " + table.Name);
                }
                else
                {
                    var masterTable = allTables.FirstOrDefault(t => t.Name.Equals(masterIDs.First().Database.ForeignKeyTo, StringComparison.OrdinalIgnoreCase));

                    var pluralizer = new Pluralizer();
                    // Pluralize.NET turns e.g. Address into Addresses; a master table column of
                    // that name is reported. The check is skipped when the master table is not
                    // found.
                    var detailTableNamePluralized = pluralizer.Pluralize(table.Name);

                    if (masterTable != null && masterTable.Columns.Any(c => c.Name.Equals(detailTableNamePluralized, StringComparison.OrdinalIgnoreCase)))
                    {
                        errors.Add($"Column '{detailTableNamePluralized}' potentially clashes with associated table '{table.Name}'");
                    }
                }
            }
        }
    }

    static class DatamodelParserExtensionMethods
    {
        /// <summary>
        /// True when any token equals the tag or starts with the tag plus a colon, ignoring case,
        /// so Has("Project") matches project:Multi. Every token is checked, including the column
        /// name and type.
        /// </summary>
        public static bool Has(this List<DatamodelTokenizer.Token> line, string tag)
        {
            return line.Any(t =>
                   {
                       return t.Text.Equals(tag, StringComparison.OrdinalIgnoreCase) || t.Text.StartsWith(tag + ":", StringComparison.OrdinalIgnoreCase);
                   }
            );
        }

        public static string Value(this List<DatamodelTokenizer.Token> line, string property)
        {
            // A trailing colon is added and the text after it is returned, e.g. Value("Default")
            // on Default:0 gives 0. Returns null when absent, and SingleOrDefault throws if two
            // tokens share the prefix.
            if (!property.EndsWith(":")) { property += ":"; }

            return line.SingleOrDefault(t => t.Text.StartsWith(property, StringComparison.OrdinalIgnoreCase))?.Text.Substring(property.Length);
        }

        public static List<string> Values(this List<DatamodelTokenizer.Token> line, string delimiter = ",", bool ignoreFirst = true)
        {
            var result = new List<string>();

            // ignoreFirst skips the option token itself; each remaining token may hold several
            // delimited values.
            foreach (var token in line.Skip(ignoreFirst ? 1 : 0))
            {
                foreach (var val in token.Text.Split(delimiter))
                {
                    if (string.IsNullOrEmpty(val.Trim())) { continue; }
                    result.Add(val.Trim());
                }
            }

            return result;
        }
    }
}
