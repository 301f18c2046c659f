/*
 * Request bodies carrying the string ID of a message or thread.
 */
namespace Oblatec.SciQu.Models
{
    public class MarkMessageRequest
    {
        public string MessageID { get; set; }
    }

    public class MarkThreadRequest
    {
        public string ThreadID { get; set; }
    }
}
