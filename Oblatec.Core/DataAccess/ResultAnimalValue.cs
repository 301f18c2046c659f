/*
 * Holds one animal-level measurement in table Assay_ResultAnimalValue. It extends ResultEntity
 * with animal, group and cage IDs, timing fields, and a value stored as decimal, text or float.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultAnimalValue")]
    public class ResultAnimalValue : ResultEntity
    {
        public ResultAnimalValue() : base()
        {
            EClass = "ResultAnimalValue";
        }
        
        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string AnimalID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string GroupID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Cage { get; set; }

        /// <summary>
        /// The property's type is DateTime?, not DateTime, so inside this class a bare DateTime
        /// binds to the property. Static members of the type need the System prefix there.
        /// </summary>
        public DateTime? DateTime { get; set; }
        public int? Day { get; set; }
        public int? Hour { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Unit { get; set; }
        public decimal? ValueDecimal { get; set; }

        /// <summary>
        /// ValueText is the only required value column, so every row needs text even when
        /// ValueDecimal and ValueFloat are null.
        /// </summary>
        [StringLength(200), Column(TypeName = "NVARCHAR(200)"), Required]
        public string ValueText { get; set; }
        public double? ValueFloat { get; set; }

    }
}
