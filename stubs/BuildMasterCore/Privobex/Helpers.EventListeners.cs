// Plain stand-in of the host's helper library (Privobex): the result of a switch expression, as event listeners read it.
namespace Privobex
{
    public static partial class AH
    {
        public partial interface ISwitch<TResult>
        {
            TResult End();
        }

        public sealed partial class SwitchBuilder<TValue, TResult> : ISwitch<TResult>
        {
        }
    }
}
