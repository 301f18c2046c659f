/*
 * Maps rows of PnS_PlateLayer: a layer on a required plate, optionally tied to a result set and a
 * template layer, with a value type, unit and JSON content. Content is kept as NVARCHAR(MAX) text
 * and serialized through ContentJson as embedded raw JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_PlateLayer")]
    public class PlateLayer : PrimaryEntity
    {
        public PlateLayer()
        {
            EClass = "PlateLayer";
        }
       
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        [Required]
        public string PlateID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ResultSetID { get; set; }

        /// <summary>
        /// Plain string key; no navigation property or foreign key is declared for it here.
        /// </summary>
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string TemplatePlateLayerID { get; set; }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Content { get; set; }

        [NotMapped]
        [JsonProperty("content")]
        public JRaw ContentJson
        {
            // A null Content surfaces as the JSON literal null.
            get => Content == null ? new JRaw("null") : new JRaw(Content);
            set => Content = value.ToString();
        }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string ValueType { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string Unit { get; set; }
    }
}
