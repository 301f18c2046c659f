using System;

namespace Oblatec.Core
{
    /// <summary>
    /// The clock that audit stamps and time-stamped rows read: local date, UTC and the local time
    /// of an instrument or storage transaction (Dti).
    /// </summary>
    public static class Now
    {
        public static DateTime Date => DateTime.Now;
        public static DateTime Utc => DateTime.UtcNow;
        public static DateTime Dti => DateTime.Now;
    }
}
