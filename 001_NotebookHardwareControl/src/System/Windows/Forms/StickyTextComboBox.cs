/*
 * A combo box that opens its list on click and undoes typed edits by putting back the text
 * recorded at the last selection change.
 */
using System;

namespace System.Windows.Forms
{
    public class StickyTextComboBox : ComboBox
    {
        private string lastSelectedText;

        protected override void OnClick(EventArgs e)
        {
            if (!DroppedDown)
            {
                DroppedDown = true;
            }

            base.OnClick(e);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            lastSelectedText = Text;

            base.OnSelectedIndexChanged(e);
        }

        protected override void OnTextUpdate(EventArgs e)
        {
            // The base method is not called, so TextUpdate handlers never run for typed text.
            Text = lastSelectedText;
        }
    }
}
