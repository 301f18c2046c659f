using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A collection of entities of any class.
    /// </summary>
    [Table("Core_Collection")]
    public class Collection : PrimaryEntity
    {
        public Collection()
        {
            EClass = nameof(Collection);
        }

    }
}
