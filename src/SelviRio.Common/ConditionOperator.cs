/*
 * Ways a condition compares a value: regular expression, match, or difference.
 */
namespace SelviRio.Common
{
    public enum ConditionOperator
    {
        RegEx,
        Matches,
        DifferentFrom
    }
}
