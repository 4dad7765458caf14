// Plain stand-in of the host server (Privobex.BuildMaster): an application named by id and name.
namespace Privobex.BuildMaster
{
    public sealed partial class ApplicationId
    {
        /// <summary>The application of that name (its id is looked up; null when there is none).</summary>
        public ApplicationId(string name) : this(ApplicationCache.GetApplication(name)?.Application_Id, name)
        {
        }

        public ApplicationId(int? id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public int? Id { get; }
        public string Name { get; }
    }
}
