using System.Collections.Generic;

namespace Oblatec.Core.Settings
{
    /// <summary>
    /// The program's settings, bound from the "Oblatec" section of the configuration.
    /// </summary>
    public class OblatecSettings
    {
        public string ConnectionString { get; set; }
        /// <summary>
        /// The connection used to create and upgrade the schema; the plain connection when empty.
        /// </summary>
        public string DDLConnectionString { get; set; }
        public string RootUrl { get; set; }

        public DatabaseSettings Database { get; set; } = new DatabaseSettings();
        public InstanceSettings Instance { get; set; } = new InstanceSettings();
        public SecuritySettings Security { get; set; } = new SecuritySettings();
        public FileStorageSettings FileStorage { get; set; } = new FileStorageSettings();
        public MailSettings Mail { get; set; } = new MailSettings();
        public AzureDevOpsSettings AzureDevOps { get; set; } = new AzureDevOpsSettings();

        public class DatabaseSettings
        {
            /// <summary>
            /// SQLITE or SQLSERVER.
            /// </summary>
            public string DBMS { get; set; }
        }

        public class InstanceSettings
        {
            public string URIBase { get; set; }
            public bool AllowE2ETests { get; set; }
            public string E2EKey { get; set; }
            public bool Regulated { get; set; }
        }

        public class SecuritySettings
        {
            /// <summary>
            /// DP (by department and project), R (everyone reads) or W (everyone writes).
            /// </summary>
            public string DataAccess { get; set; } = "DP";
            /// <summary>
            /// The key that signs and checks the bearer tokens.
            /// </summary>
            public string TokenKey { get; set; }
        }

        public class FileStorageSettings
        {
            /// <summary>
            /// The name of the store new files go to; a provider's type before the first ':'.
            /// </summary>
            public string Default { get; set; }
            public List<ProviderSettings> Providers { get; set; } = new List<ProviderSettings>();

            public class ProviderSettings
            {
                public string Type { get; set; }
                public string ConnectionString { get; set; }
            }
        }

        public class MailSettings
        {
            public string ImapServer { get; set; }
            public int ImapPort { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// The address whose mails the listener takes from the inbox.
            /// </summary>
            public string ListenerAddress { get; set; }
            public string SmtpServer { get; set; }
            public int SmtpPort { get; set; }
            /// <summary>
            /// The sender of the program's e-mail.
            /// </summary>
            public string From { get; set; }
        }

        /// <summary>
        /// Where bug reports and ratings go; the access token comes from the configuration alone.
        /// </summary>
        public class AzureDevOpsSettings
        {
            public string Uri { get; set; } = "https://dev.azure.com/oblatec";
            public string PersonalAccessToken { get; set; }
            public string Project { get; set; } = "Oblatec";
        }
    }
}
