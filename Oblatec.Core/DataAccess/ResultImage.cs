/*
 * Stores an image result in table Assay_ResultImage, with the bytes in ImageData and a Format
 * label alongside. The subject pair and the result pair let one image point to a subject and to
 * another result, each given as an ID plus its class string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Oblatec.Core.DataAccess
{
    [Table("Assay_ResultImage")]
    public class ResultImage : ResultEntity
    {
        public ResultImage() : base()
        {
            EClass = "ResultImage";
        }

        [StringLength(100), Column(TypeName = "NVARCHAR(100)")]
        public string Description { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string SubjectID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string SubjectClass { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ResultID { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string ResultClass { get; set; }

        [StringLength(30), Column(TypeName = "VARCHAR(30)")]
        public string Format { get; set; }

        /// <summary>
        /// No size attribute is declared, so the byte array's column takes the provider's default
        /// mapping.
        /// </summary>
        public byte[] ImageData { get; set; }

    }
}
