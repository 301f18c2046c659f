using System.Collections.Generic;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Whom a dashboard is shared with, kept as JSON in Dashboard.Shares.
    /// </summary>
    public class DashboardShares
    {
        public List<string> UserIDs { get; set; } = new List<string>();
        public List<string> UserRoles { get; set; } = new List<string>();
        public List<string> DepartmentIDs { get; set; } = new List<string>();
        public List<string> ProjectIDs { get; set; } = new List<string>();
    }
}
