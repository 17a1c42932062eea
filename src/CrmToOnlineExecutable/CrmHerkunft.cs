/*
 * Two-value enum that tags something as either Source or Target.
 */
namespace CrmToOnlineExecutable
{
    public enum CrmHerkunft
    {
        Source,
        Target
    }
}
