/*
 * Stores one measured value for a subject in table Assay_ResultValue, as decimal, float, text or
 * date, plus an optional unit and statistics columns. Subject ID and class are required. Among the
 * value columns only ValueText is required, so every row carries text even when the numeric and
 * date columns are null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultValue")]
    public class ResultValue : ResultEntity
    {
        public ResultValue() : base()
        {
            EClass = "ResultValue";
        }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)"), Required]
        public string SubjectClass { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Unit { get; set; }
        public decimal? ValueDecimal { get; set; }

        [StringLength(200), Column(TypeName = "NVARCHAR(200)"), Required]
        public string ValueText { get; set; }
        public double? ValueFloat { get; set; }

        public DateTime? ValueDateTime { get; set; }

        public int? n { get; set; }
        public double? PctCV { get; set; }
        public double? Stdev { get; set; }
    }
}
