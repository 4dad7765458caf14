// Plain stand-in of the host's helper library (Privobex): the actions recipes add to a plan's action groups, and the
// server's munging of an action (its type name and property values) into the action's persisted-object XML.
using Privobex.BuildMaster.Data;
using Privobex.Serialization;

namespace Privobex
{
    public static partial class Util
    {
        public static partial class Recipes
        {
            public static void AddAction(int actionGroupId, string actionConfiguration) => AddAction(actionGroupId, null, actionConfiguration);

            /// <summary>Adds the action to the group's plan, after the plan's other actions, to run on the server given (else the execution's).</summary>
            public static void AddAction(int actionGroupId, int? serverId, string actionConfiguration)
            {
                var planId = (int)DB.Table("DeploymentPlanActionGroups").First(g => (int?)g["ActionGroup_Id"] == actionGroupId)["DeploymentPlan_Id"];
                DB.Insert("DeploymentPlanActions", "Action_Id", new
                {
                    DeploymentPlan_Id = planId,
                    ActionGroup_Id = actionGroupId,
                    Action_Sequence = DB.Table("DeploymentPlanActions").Count(a => (int?)a["DeploymentPlan_Id"] == planId) + 1,
                    Server_Id = serverId,
                    Action_Configuration = actionConfiguration,
                });
            }

            public static partial class Munging
            {
                /// <summary>The persisted-object XML of the action of that full type name (in whichever loaded assembly has
                /// it), with the properties set from those of <paramref name="properties"/> of the same names.</summary>
                public static string MungeCoreExAction(string typeName, object properties)
                {
                    var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                        ?? throw new ArgumentException("No action type " + typeName + ".");
                    var action = Activator.CreateInstance(type);
                    foreach (var p in properties.GetType().GetProperties())
                        (type.GetProperty(p.Name) ?? throw new ArgumentException($"{type.Name} has no property {p.Name}.")).SetValue(action, p.GetValue(properties));
                    return Persistence.SerializeToPersistedObjectXml(action);
                }
            }
        }
    }
}
