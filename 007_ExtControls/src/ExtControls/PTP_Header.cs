/*
 * Adds only a bold-text request to the base entry, so it shows its caption with no value text or
 * custom drawing.
 */
namespace ExtControls
{
    class PTP_Header : PTProperty
    {

        public PTP_Header(string caption, PropertyTree tree)
            : base(caption, tree)
        {
        }

        public override bool haveBoldText()
        {
            return true;
        }
    }
}
