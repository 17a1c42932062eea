/*
 * Holds a parameterless void delegate and a Panel enum whose explicit values 0 to 9 follow Start
 * through Completed.
 */
namespace CrmToOnline
{
    public delegate void InvokeDelegate();

    public enum Panel
    {
        Start = 0,
        PreCheck = 1,
        Administration = 2,
        Create = 3,
        Associate = 4,
        Update = 5,
        BPF = 6,
        Close = 7,
        Finish = 8,
        Completed = 9
    }
}
