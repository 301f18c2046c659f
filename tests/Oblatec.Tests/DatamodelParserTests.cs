/*
 * Tests the text form of the data model: parsing groups and tables into full names, ID sequences,
 * shared and project columns; the tokenizer's rules for comments and quotes; how an app prefix
 * enters a table's full name; and which columns fill the create and update lists. The tests need
 * no program start-up, only the parser, tokenizer and table types.
 */
using System.Linq;
using Oblatec.Core.DataAccess.Model;
using Xunit;

namespace Oblatec.Tests
{
    public class DatamodelParserTests
    {
        /// <summary>
        /// A GROUP line prefixes the full names of the tables below it, as PnS does for Sample.
        /// Project:Multi on Sample is expected to add a Sample_Project table, and View on Plate
        /// names its form columns.
        /// </summary>
        private const string Description = @"
GROUP: MD
  TABLE: User PrimaryEntity
    Read: All
    ID: USR 4
    Description: Users
  TABLE: Department BasicEntity
  TABLE: Project PrimaryEntity
    ID: PRJ
    Description: Projects
GROUP: PnS
  TABLE: Sample PrimaryEntity Project:Multi
    ID: S 6
    Description: Samples
    PosRow INT NOTNULL Default:0
  TABLE: Plate PrimaryEntity
    ID: P
    Description: Plates
    View: Name NRows
    NRows INT
";

        [Fact]
        public void PrimaryTableGetsGroupNameSharedColumnsAndProjectTable()
        {
            var model = DatamodelParser.Parse(Description);

            var sample = model.FindTable("Sample");
            Assert.Equal("PnS_Sample", sample.FullName);
            Assert.True(sample.IDIsGeneratedSequence);
            Assert.Contains(sample.Columns, c => c.Name == "PosRow" && !c.Database.AllowNull);
            // CreatedBy does not appear in the description. It comes with the PrimaryEntity kind
            // and has a foreign key to User.
            Assert.Contains(sample.Columns, c => c.Name == "CreatedBy" && c.Database.ForeignKeyTo == "User");
            var projects = model.FindTable("Sample_Project");
            Assert.Equal("PnS_Sample_Project", projects.FullName);
            Assert.Contains(projects.Columns, c => c.Name == "EntityID" && c.Database.IsMasterID);
        }

        [Fact]
        public void CommentsEndTheLineAndQuotedTextKeepsItsHashWithinItsLine()
        {
            // A # outside quotes ends the line's tokens, while the quoted 'x # y' stays one token.
            // A quote left open stops at the newline, so 'open is a single token and D E start a
            // fresh line.
            var lines = new DatamodelTokenizer("A 'x # y' B # it's a comment\nC 'open\nD E").TokenLines;
            Assert.Equal(new[] { "A", "'x # y'", "B" }, lines[0].Select(t => t.Text));
            Assert.Equal(new[] { "C", "'open" }, lines[1].Select(t => t.Text));
            Assert.Equal(new[] { "D", "E" }, lines[2].Select(t => t.Text));
        }

        [Fact]
        public void AnAppPrefixStandsOnceBeforeTheNameWhenTheGroupIsSetAgain()
        {
            var table = new Datamodel.Table("EntryRef") { Group = "App", AppPrefix = "Val" };
            // Setting the group a second time must not add the prefix again: the result is
            // App_Val_EntryRef, not App_Val_Val_EntryRef.
            table.Group = "App";
            Assert.Equal("App_Val_EntryRef", table.FullName);
        }

        [Fact]
        public void FormListsFollowTheViewListOrElseHoldTheTablesOwnColumns()
        {
            var model = DatamodelParser.Parse(Description);

            // Sample has no View line, so its lists hold only its own column PosRow and none of
            // the shared columns. Plate's lists follow View: Name NRows.
            Assert.Equal(new[] { "PosRow" }, model.FindTable("Sample").Create);
            Assert.Equal(new[] { "PosRow" }, model.FindTable("Sample").Update);
            Assert.Equal(new[] { "Name", "NRows" }, model.FindTable("Plate").Create);
        }
    }
}
