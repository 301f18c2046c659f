/*
 * Exposes the two settable strings an implementing entity carries: EClass and ID.
 */
using Oblatec.Core.DataAccess.Queries;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess.Entities
{
    public interface IBasicEntity
    {
        string EClass { get; set; }

        string ID { get; set; }
    }
}
