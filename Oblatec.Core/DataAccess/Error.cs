namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// A bug report: where it happened, what was expected and observed, and the steps to it.
    /// </summary>
    public class Error
    {
        public string ID { get; set; }
        public string URL { get; set; }
        public string Description { get; set; }
        public string Expected { get; set; }
        public string Observed { get; set; }
        public string Steps { get; set; }
    }
}
