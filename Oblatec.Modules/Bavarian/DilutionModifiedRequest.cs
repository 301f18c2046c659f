/*
 * Property bag of four settable strings, including a sample ID and a new expected titer.
 */
namespace Oblatec.Modules.Bavarian
{
    public class DilutionModifiedRequest
    {
        public string ExperimentID { get; set; }
        public string Notes { get; set; }
        public string SampleID { get; set; }
        public string NewExpectedTiter { get; set; }
    }
}
