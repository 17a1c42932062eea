/*
 * Four levels: Never, OnErrors, OnWarnings and Always.
 */
namespace CrmToOnline
{
    public enum StoppingPoint
    {
        Never,
        OnErrors,
        OnWarnings,
        Always
    }
}
