/*
 * Holds a single control name as a settable string property.
 */
namespace BriveMex.ChangeGroup
{
    public class ChangeGroupControlsName
    {
        public string Name { get; set; }
    }


}
