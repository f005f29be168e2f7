/*
 * Kinds of value constraint: a minimum, a maximum or a regular expression match.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum ConstraintType
    {
        MIN,
        MAX,
        REGEX
    }
}
