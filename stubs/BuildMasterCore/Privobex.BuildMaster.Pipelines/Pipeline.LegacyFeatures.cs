// Plain stand-in of the host's pipelines (Privobex.BuildMaster.Pipelines): a pipeline read from its table row, with the
// build importer template an older pipeline carries (BuildImporterTemplate_Configuration, persisted object XML).
using Privobex.BuildMaster.Extensibility.BuildImporters;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Pipelines
{
    public sealed partial class Pipeline
    {
        private BuildImporterTemplateBase buildImporterTemplate;

        public static Pipeline CreateFromTable(Data.Tables.Pipelines row) => new Pipeline
        {
            Pipeline_Id = row.Pipeline_Id,
            Application_Id = row.Application_Id,
            Pipeline_Name = row.Pipeline_Name,
            buildImporterTemplate = string.IsNullOrEmpty(row.BuildImporterTemplate_Configuration) ? null : (BuildImporterTemplateBase)Persistence.DeserializeFromPersistedObjectXml(row.BuildImporterTemplate_Configuration)
        };

        public BuildImporterTemplateBase GetBuildImporterTemplate() => this.buildImporterTemplate;
    }
}
