/*
 * Turns a free-text search hit on a Note into a navigable URL and a breadcrumb heading written
 * onto the same result object. Handle builds a T-SQL batch with GenerateSQL, runs it through the
 * injected adapter with @subjectID bound to the hit's SubjectID, and hands the returned row to
 * GenerateURLAndHeader, which sets Heading and URL on the model. The batch finds the note's parent
 * and, for notes on a step, that step's experiment, so the link can open the right screen.
 * SqlServerAdapter registers this handler with itself as the adapter.
 */
using System;
using System.Text;
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.Adapters.Handlers
{
    public class NoteHandler : IFreeTextHandler
    {
        IDatabaseAdapter Adapter { get; set; }

        public NoteHandler(IDatabaseAdapter adapter)
        {
            Adapter = adapter;
        }

        /// <summary>
        /// Exact, case-sensitive comparison; a null SubjectClass would throw here rather than
        /// return false.
        /// </summary>
        public bool CanHandle(FreeTextResultModel resultToHandle)
        {
            return resultToHandle.SubjectClass.Equals("Note");
        }

        /// <summary>
        /// Branches are tried in order: a step inside an experiment, then Abstract or Conclusion
        /// notes, then any non-empty parent class, then a link to the note itself. Example: parent
        /// class "Step", parent ID "S1", type "Protocol", grandparent "Experiment" with ID "E1"
        /// gives URL "/#/eln/E1?expandStep=S1&amp;tab=protocol" and heading
        /// "Experiment&gt;Step&gt;Protocol". Inputs arrive via ToString on reader values, so SQL
        /// NULLs show up here as empty strings, which is why the third branch tests for
        /// string.Empty.
        /// </summary>
        public void GenerateURLAndHeader(string noteParentID, string noteParentClass, string noteType, string parentOfParentID,
                                            string parentOfParentClass, string parentOfParentType, string originID, FreeTextResultModel resultModel)
        {
            var url = "/#/";
            if (noteParentClass.Equals("Step") && parentOfParentClass.Equals("Experiment"))
            {
                url += $"eln/{parentOfParentID}?expandStep={noteParentID}";
                resultModel.Heading = "Experiment>Step";
                if(noteType.Equals("Protocol"))
                {
                    resultModel.Heading += ">Protocol";
                    url += $"&tab=protocol";
                }
                else
                {
                    resultModel.Heading += ">Note";
                }
            }
            else if(noteType.Equals("Abstract") || noteType.Equals("Conclusion"))
            {
                // For an Abstract or Conclusion whose parent is neither Experiment nor
                // Deliverable, no inner branch matches, Heading is left as it was and the URL
                // stays "/#/".
                if(noteParentClass.Equals("Experiment"))
                {
                    resultModel.Heading = $"Experiment>{noteType}";
                    url += $"eln/{noteParentID}";
                }
                else if(noteParentClass.Equals("Deliverable"))
                {
                    resultModel.Heading = $"Deliverable>{noteType}";
                    url += $"entity/Deliverable/{noteParentID}";
                }
            }
            else if (!noteParentClass.Equals(string.Empty))
            {
                resultModel.Heading = $"{noteParentClass}>{noteType}";
                url += $"entity/{noteParentClass}/{noteParentID}";
            }
            else
            {
                // Reached when the note has no parent class, including a note ID with no row: type
                // is also empty, so the heading becomes "Entity>" and the URL
                // "/#/entity/Note/{originID}".
                resultModel.Heading = $"Entity>{noteType}";
                url += $"entity/Note/{originID}";
            }
           // Assigned on every path, so the model always gets at least "/#/".
           resultModel.URL = url;
        }

        string GenerateSQL(FreeTextResultModel resultsToHandle)
        {
            var noteSQL = new StringBuilder();

            noteSQL.AppendLine($"Declare @noteParentID varchar(30);");
            noteSQL.AppendLine($"Declare @noteParentClass varchar(30);");
            noteSQL.AppendLine($"Declare @noteType varchar(100);");
            noteSQL.AppendLine($"Declare @parentOfParentID varchar(30);");
            noteSQL.AppendLine($"Declare @parentOfParentClass varchar(30);");
            noteSQL.AppendLine($"Declare @parentOfParentType varchar(100);");
            // Keeps the note's own ID so the fallback link in GenerateURLAndHeader can point at
            // the note.
            noteSQL.AppendLine($"Declare @originID varchar(30) = @subjectID;");
            // If no note has this ID the SELECT assigns nothing and the variables stay NULL.
            noteSQL.AppendLine($"SELECT @noteParentClass = tbl.SubjectClass, @noteParentID = tbl.SubjectID, @noteType = tbl.[Type]  FROM dbo.Core_Note tbl WHERE ID = @originID;");
            // Only Step notes of type Note or Protocol look up their step, filling the grandparent
            // class with 'Experiment' that GenerateURLAndHeader's first branch checks for.
            noteSQL.AppendLine($"IF @noteParentClass = 'Step' AND (@noteType = 'Note' OR @noteType = 'Protocol')");
            noteSQL.AppendLine($"BEGIN");
            // PRINT output goes to informational messages, not to the result set the reader
            // consumes.
            noteSQL.AppendLine($"PRINT 'Entered IF STATEMENT FOR Step'");
            noteSQL.AppendLine($"SELECT @parentOfParentID = stp.ID, @parentOfParentClass = 'Experiment', @parentOfParentID = stp.ExperimentID, @parentOfParentType = stp.Type FROM dbo.WFM_Step stp WHERE ID = @noteParentID;");
            noteSQL.AppendLine($"END");
            noteSQL.AppendLine($"IF (@noteParentClass = 'Deliverable' OR @noteParentClass = 'Experiment') AND (@noteType = 'Abstract' OR @noteType = 'Conclusion')");
            noteSQL.AppendLine($"BEGIN");
            noteSQL.AppendLine($"PRINT 'Entered IF STATEMENT FOR Experiment'");
            noteSQL.AppendLine($"SELECT @parentOfParentID = stp.ID, @parentOfParentClass = 'Experiment', @parentOfParentID = stp.ExperimentID, @parentOfParentType = stp.Type FROM dbo.WFM_Step stp WHERE ID = @noteParentID;");
            noteSQL.AppendLine($"END");
            // A SELECT of variables with no FROM always returns exactly one row, even when the
            // lookups found nothing, so Handle's loop runs once.
            noteSQL.AppendLine($"SELECT @noteParentID AS NoteParentID, @noteParentClass AS NoteParentClass, @noteType AS NoteType, @parentOfParentID AS ParentOfParentID, @parentOfParentClass AS ParentOfParentClass, @parentOfParentType AS ParentOfParentType, @originID AS OriginID;");

            return noteSQL.ToString();
        }

        public void Handle(FreeTextResultModel resultsToHandle)
        {
            var sql = GenerateSQL(resultsToHandle);
            // Arguments after the SQL are name/value pairs; the handler mutates the passed result
            // in place and returns nothing.
            using (var reader = Adapter.ExecuteReader(sql, "@subjectID", resultsToHandle.SubjectID))
            {
                while (reader.Read())
                {
                    GenerateURLAndHeader(reader["NoteParentID"].ToString(), reader["NoteParentClass"].ToString(), reader["NoteType"].ToString(), reader["ParentOfParentID"].ToString(),
                        reader["ParentOfParentClass"].ToString(), reader["ParentOfParentType"].ToString(), reader["OriginID"].ToString(), resultsToHandle);
                }
            }
        }
    }
}
