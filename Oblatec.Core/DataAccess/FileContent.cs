using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// The content of a file kept in the database; its ID is the file's.
    /// </summary>
    [Table("Core_FileContent")]
    public class FileContent : BasicEntity
    {
        public FileContent()
        {
            EClass = nameof(FileContent);
        }

        public byte[] Content { get; set; }
    }
}
