using System.Collections.Generic;

namespace Oblatec.Core
{
    /// <summary>
    /// Orders the workflow statuses: Canceled lies below 10, Approved at 80, Completed above it.
    /// An unknown status counts as 0.
    /// </summary>
    public static class Status
    {
        private static readonly Dictionary<string, int> _levels = new Dictionary<string, int>
        {
            { "Canceled", 0 },
            { "Initial", 10 },
            { "Sent", 20 },
            { "Received", 30 },
            { "Planned", 40 },
            { "InProgress", 50 },
            { "Pending", 70 },
            { "Approved", 80 },
            { "Completed", 90 },
        };

        public static int Numeric(string status)
        {
            return status != null && _levels.TryGetValue(status, out var level) ? level : 0;
        }

        /// <summary>
        /// True when a change from before to after reaches the threshold from below.
        /// </summary>
        public static bool Passing(string threshold, string before, string after)
        {
            return Numeric(before) < Numeric(threshold) && Numeric(after) >= Numeric(threshold);
        }
    }
}
