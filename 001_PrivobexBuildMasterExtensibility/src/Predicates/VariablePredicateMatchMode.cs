/*
 * Ways a variable predicate can test a value, including regex matching.
 */
namespace Privobex.BuildMaster.Extensibility.Predicates
{
    public enum VariablePredicateMatchMode
    {
        Equal,
        NotEqual,
        HasValue,
        IsEmpty,
        Regex
    }
}
