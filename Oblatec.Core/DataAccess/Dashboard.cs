using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess.Entities;

namespace Oblatec.Core.DataAccess
{
	[Table("Core_Dashboard")]
    public class Dashboard : PrimaryEntity
    {
        public Dashboard()
        {
            EClass = nameof(Dashboard);
        }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Widgets { get; set; }
        /// @name Database.Data-Tables.Dashboard.Named-Columns.Widgets
        /// @description For some reason attaching DataMember = Content in the data contract auto serializes what is in the property
        /// and you end up with a string. We don't want the content as a string, so we alias the field with Raw to get the actual data
        [NotMapped]
        [JsonProperty("widgets")]
        public JRaw WidgetsJson
        {
            // A null Widgets column is emitted as JSON null so the "widgets" key is always
            // present.
            get { return Widgets == null ? new JRaw("null") : new JRaw(Widgets); }
            // The raw JSON text is stored as is; no check is made that it parses.
            set { Widgets = value.ToString(); }
        }

        [JsonIgnore]
        [Column(TypeName = "NVARCHAR(MAX)")]
        public string Shares { get; set; }
        /// @description For some reason attaching DataMember = Content in the data contract auto serializes what is in the property
        /// and you end up with a string. We don't want the content as a string, so we alias the field with Raw to get the actual data
        [NotMapped]
        [JsonProperty("shares")]
        public JRaw SharesJson
        {
            // Same pattern as WidgetsJson: a null Shares column gives JSON null under "shares".
            get { return Shares == null ? new JRaw("null") : new JRaw(Shares); }
            // Setting JSON null stores the text "null" rather than a database null.
            set { Shares = value.ToString(); }
        }

        /// @name Database.Data-Tables.Dashboard.Named-Columns.DashboardShares
        [NotMapped]
        public DashboardShares DashboardShares { get; set; } = new DashboardShares();

    }
}
