/*
 * Names three core states, Idle, Active and Standby, numbered zero to two.
 */
namespace BriveMex.Core
{
    public enum CoreState
    {
        Idle = 0,
        Active = 1,
        Standby = 2
    }

}
