/*
 * Gives implementing entities a settable Barcode string, annotated with a 50-character maximum
 * length.
 */
using Oblatec.Core.DataAccess.Queries;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess.Entities
{
    public interface IBarcodedEntity
    {
        [MaxLength(50)]
        string Barcode { get; set; }
    }
}
