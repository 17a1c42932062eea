/*
 * Two-member enum telling a create process apart from an update process.
 */
namespace CrmToOnline.Connection
{
    public enum ProcessType
    {
        Create,
        Update
    }
}
