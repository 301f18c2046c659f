/*
 * Maps products to table Bio_Product; the constructor only sets EClass to "Product" and adds no
 * columns.
 */
using Oblatec.Core.DataAccess.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Oblatec.Core.DataAccess
{
    [Table("Bio_Product")]
    public class Product : PrimaryEntity
    {
        public Product()
        {
            EClass = "Product";
        }
    }
}
