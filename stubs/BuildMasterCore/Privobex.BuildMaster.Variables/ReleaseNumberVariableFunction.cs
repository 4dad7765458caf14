// Plain stand-in of the host server: its built-in $ReleaseNumber function (the release in context).
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Variables
{
    [ScriptAlias("ReleaseNumber")]
    public sealed partial class ReleaseNumberVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context) => (context as IGenericBuildMasterContext)?.ReleaseNumber;
    }
}
