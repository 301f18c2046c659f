/*
 * Entity that belongs to a result set named by a required ResultSetID, with an optional date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess.Entities
{
    public class ResultEntity : Entity
    {
        [Required]
        public string ResultSetID { get; set; }
        public DateTime? Date { get; set; }
    }
}
