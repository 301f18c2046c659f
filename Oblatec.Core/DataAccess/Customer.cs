/*
 * Maps MD_Customer, which holds an optional Unicode name of up to 850 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A customer whose users sign in from outside.
    /// </summary>
    [Table("MD_Customer")]
    public class Customer : BasicEntity
    {
        public Customer()
        {
            // EClass matches the class name, as FetchEntity expects.
            EClass = nameof(Customer);
        }

        [StringLength(850)]
        [Column(TypeName = "NVARCHAR(850)")]
        public string Name { get; set; }
    }
}
