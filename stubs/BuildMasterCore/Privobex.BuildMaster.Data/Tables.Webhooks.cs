// Plain stand-in of the host's data layer: the webhooks table (a webhook's configuration is its persisted-object XML).
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Webhooks_Extended
    {
        public int Webhook_Id { get; set; }
        public string Webhook_Name { get; set; }
        public string Webhook_Configuration { get; set; }
        public int? Application_Id { get; set; }
        public string Plan_Name { get; set; }
        public bool CreateVariables_Indicator { get; set; }
        public DateTime? LastRun_Date { get; set; }
    }
}
