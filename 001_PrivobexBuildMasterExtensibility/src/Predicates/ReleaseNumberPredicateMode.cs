/*
 * Comparison operators available to a release-number predicate, from equality to ordered
 * comparisons.
 */
namespace Privobex.BuildMaster.Extensibility.Predicates
{
    public enum ReleaseNumberPredicateMode
    {
        Equal,
        NotEqual,
        LessThan,
        GreaterThan,
        LessThanOrEqual,
        GreaterThanOrEqual
    }
}
