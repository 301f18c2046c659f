/*
 * Maps rows of PnS_Shipment, with optional source and target location IDs and optional ETA and
 * arrival dates; EClass is stamped in the constructor.
 */
using Oblatec.Core.DataAccess.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("PnS_Shipment")]
    public class Shipment : PrimaryEntity
    {
        public Shipment()
        {
            EClass = "Shipment";
        }
       
        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string SourceLocationID { get; set; }

        [StringLength(30)]
        [Column(TypeName = "VARCHAR(30)")]
        public string TargetLocationID { get; set; }

        /// <summary>
        /// Nullable, so a shipment can be stored before its arrival date is known.
        /// </summary>
        public DateTime? DateArrival { get; set; }

        public DateTime? DateETA { get; set; }
    }
}
