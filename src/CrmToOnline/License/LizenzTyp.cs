/*
 * Four members: None, Demo, Standard and Enterprise.
 */
namespace CrmToOnline
{
    public enum LizenzTyp
    {
        None,
        Demo,
        Standard,
        Enterprise
    }
}
