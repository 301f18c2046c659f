/*
 * Maps rows of PnS_Fermentation: a run with a required origin ID, optional bioreactor, cell clone
 * and strain links, start, end and inoculation times, a volume and a JSON setup. Setup is stored
 * as NVARCHAR(MAX) text and serialized as embedded JSON through SetupJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_Fermentation")]
    public class Fermentation : PrimaryEntity
    {
        public Fermentation()
        {
            EClass = "Fermentation";
        }
        
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string OriginID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string BioreactorID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string CellCloneID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string StrainID { get; set; }

        /// <summary>
        /// Date and Dti values are separate nullable columns, so each can be filled independently
        /// of the other.
        /// </summary>
        public DateTime? DateStart { get; set; }

        public DateTime? DtiStart { get; set; }

        public DateTime? DateEnd { get; set; }

        public DateTime? DtiEnd { get; set; }

        public DateTime? DtiInoculation { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Setup { get; set; }

        [NotMapped]
        [JsonProperty("setup")]
        public JRaw SetupJson
        {
            get => Setup == null ? new JRaw("null") : new JRaw(Setup);
            // Stores the token's text form in Setup, which is the value written to the database.
            set => Setup = value.ToString();
        }

        public double? Volume_ml { get; set; }

    }
}
