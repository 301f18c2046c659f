namespace Oblatec.Core
{
    /// <summary>
    /// Plate well positions: row 1 is A, so row 2, column 3 is "B03". Rows and columns count from 1.
    /// </summary>
    public static class Well
    {
        public static string Format(int row, int col)
        {
            return ((char)('A' + row - 1)).ToString() + col.ToString("00");
        }

        public static int ExtractRow(string location)
        {
            return char.ToUpperInvariant(location.Trim()[0]) - 'A' + 1;
        }

        public static int ExtractCol(string location)
        {
            return int.Parse(location.Trim().Substring(1));
        }
    }
}
