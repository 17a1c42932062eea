/*
 * Stages in order from Start to Completed, with None as the last member.
 */
namespace CrmToOnline
{
    public enum CtoStage
    {
        Start,
        PreCheck,
        Administration,
        Create,
        Associate,
        Update,
        Bpf,
        Close,
        Finish,
        Completed,
        None
    }
}
