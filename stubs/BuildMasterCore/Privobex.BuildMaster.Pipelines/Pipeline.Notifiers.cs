// Plain stand-in of the host's pipelines (Privobex.BuildMaster.Pipelines): the older stages of an application, rows of
// the store's ApplicationStages table (Stage_Id, Application_Id, Stage_Name, Stage_Sequence).
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Pipelines
{
    public sealed partial class ApplicationStage
    {
        public int Stage_Id { get; set; }
        public int Application_Id { get; set; }
        public string Stage_Name { get; set; }
        public int Stage_Sequence { get; set; }
    }

    public sealed partial class PipelineStageRuleset
    {
        /// <summary>The application's stages in order.</summary>
        public List<ApplicationStage> ApplicationStageList { get; set; }
    }

    public sealed partial class Pipeline
    {
        public static ApplicationStage GetStageById(int stageId) => DB.Rows<ApplicationStage>("ApplicationStages").FirstOrDefault(s => s.Stage_Id == stageId)
            ?? throw new ArgumentException("No stage " + stageId);

        public static PipelineStageRuleset GetPipelineStageRuleset(int applicationId) =>
            new PipelineStageRuleset { ApplicationStageList = DB.Rows<ApplicationStage>("ApplicationStages").Where(s => s.Application_Id == applicationId).OrderBy(s => s.Stage_Sequence).ToList() };
    }
}
