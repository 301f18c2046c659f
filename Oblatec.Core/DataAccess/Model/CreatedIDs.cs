/*
 * Formats IDs from a run of consecutive numbers starting at FirstValue: Prefix plus the number,
 * zero-padded to MinDigits.
 */
namespace Oblatec.Core.DataAccess.Model
{
    public class CreatedIDs
    {
        public string SequenceID { get; set; }
        public int FirstValue { get; set; }
        public int Count { get; set; }
        public int MinDigits { get; set; }
        public string Prefix { get; set; }

        /// <summary>
        /// Example: FirstValue 7, MinDigits 3, Prefix "A": Get(5) gives "A012".
        /// </summary>
        public string Get(int index)
        {
            string digits = (FirstValue + index).ToString();
            while (digits.Length < MinDigits)
            {
                digits = '0' + digits;
            }
            return Prefix + digits;
        }
    }
}
