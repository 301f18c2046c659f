/*
 * Carries one free-text search hit: its row ID, subject class and ID, and content, plus entities,
 * URL and heading, which the four-argument constructor leaves null.
 */
using Oblatec.Core.DataAccess.Queries;
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.Model
{
    public class FreeTextResultModel
    {
        public long ID { get; set; }
        public string SubjectClass { get; set; }
        public string SubjectID { get; set; }
        public string Content { get; set; }
        public List<DynamicEntity> AssociatedEntities { get; set; }
        public string URL { get; set; }
        public string Heading { get; set; }

        public FreeTextResultModel(long id, string subjectClass, string subjectID, string content)
        {
            this.ID = id;
            this.SubjectClass = subjectClass;
            this.SubjectID = subjectID;
            this.Content = content;
        }

        /// <summary>
        /// Leaves every property at its default.
        /// </summary>
        public FreeTextResultModel()
        {
        }
    }
}
