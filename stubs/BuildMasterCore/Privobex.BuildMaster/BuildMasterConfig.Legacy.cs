// Plain stand-in of the host server (Privobex.BuildMaster): the legacy feature flags, kept as Key_Name/Value_Text rows
// ("Legacy.Agents" ...) of the store's Configuration table.
namespace Privobex.BuildMaster
{
    public static partial class BuildMasterConfig
    {
        public static partial class Legacy
        {
            public static int? LastExecutionId
            {
                get => int.TryParse(GetText("Legacy.LastExecutionId"), out int id) ? id : null;
                set => SetText("Legacy.LastExecutionId", value?.ToString());
            }

            public static bool NoLegacyFeaturesDetected { get => Get("Legacy.NoLegacyFeaturesDetected"); set => Set("Legacy.NoLegacyFeaturesDetected", value); }
            public static bool Agents { get => Get("Legacy.Agents"); set => Set("Legacy.Agents", value); }
            public static bool BuildImporters { get => Get("Legacy.BuildImporters"); set => Set("Legacy.BuildImporters", value); }
            public static bool ChangeControls { get => Get("Legacy.ChangeControls"); set => Set("Legacy.ChangeControls", value); }
            public static bool DeploymentPlans { get => Get("Legacy.DeploymentPlans"); set => Set("Legacy.DeploymentPlans", value); }
            public static bool ExtensionConfigurations { get => Get("Legacy.ExtensionConfigurations"); set => Set("Legacy.ExtensionConfigurations", value); }
            public static bool Extensions { get => Get("Legacy.Extensions"); set => Set("Legacy.Extensions", value); }
            public static bool IssueTrackingProviders { get => Get("Legacy.IssueTrackingProviders"); set => Set("Legacy.IssueTrackingProviders", value); }
            public static bool RecurringBuilds { get => Get("Legacy.RecurringBuilds"); set => Set("Legacy.RecurringBuilds", value); }
            public static bool ScmTriggers { get => Get("Legacy.ScmTriggers"); set => Set("Legacy.ScmTriggers", value); }
            public static bool Scripts { get => Get("Legacy.Scripts"); set => Set("Legacy.Scripts", value); }
            public static bool ServerGroups { get => Get("Legacy.ServerGroups"); set => Set("Legacy.ServerGroups", value); }
            public static bool SourceControlProviders { get => Get("Legacy.SourceControlProviders"); set => Set("Legacy.SourceControlProviders", value); }
            public static bool TemplateVariables { get => Get("Legacy.TemplateVariables"); set => Set("Legacy.TemplateVariables", value); }
            public static bool UrlTriggers { get => Get("Legacy.UrlTriggers"); set => Set("Legacy.UrlTriggers", value); }
            public static bool Variables { get => Get("Legacy.Variables"); set => Set("Legacy.Variables", value); }
        }

        private static void SetText(string key, string value)
        {
            var row = Row(key);
            if (row == null)
                Data.DB.Table("Configuration").Add(row = new Newtonsoft.Json.Linq.JObject { ["Key_Name"] = key });
            row["Value_Text"] = value;
        }
    }
}
