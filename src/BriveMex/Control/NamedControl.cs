/*
 * Adds nothing to ControlBase; creates a plain named control.
 */
namespace BriveMex.Control
{
    public class NamedControl: ControlBase
    {
        public NamedControl()
        {
        }
    }
}
