/*
 * Two-value enum naming the Source or Target side.
 */
namespace CrmToOnline
{
    public enum CrmHerkunft
    {
        Source,
        Target,
    }
}
