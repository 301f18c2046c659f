/*
 * Property bag of three settable strings: experiment ID, target status and notes.
 */
namespace Oblatec.Modules.Bavarian
{
    public class ExperimentStatusChangeRequest
    {
        public string ExperimentID { get; set; }
        public string TargetStatus { get; set; }
        public string Notes { get; set; }
    }
}
