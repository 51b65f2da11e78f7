using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list with one selected button, shown by ButtonN.Selected (1 or 0).
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private volatile string current = String.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int first, string item, int number)
            : base(owner, coverType, first, item, number)
        {
        }

        /// <summary>
        /// The selected button's value, empty when none is.
        /// </summary>
        public string Current => current;

        /// <summary>
        /// Selects the button with value, or none when no button has it.
        /// </summary>
        public void setMode(string value)
        {
            select(Array.IndexOf(values, value));
        }

        /// <summary>
        /// A press selects the button.
        /// </summary>
        public override void press(int index)
        {
            select(index);
            base.press(index);
        }

        /// <summary>
        /// Selects the shown button at index, or none.
        /// </summary>
        private void select(int index)
        {
            current = index >= 0 && index < visible.Length && visible[index] ? values[index] : String.Empty;

            for (var i = 0; i < visible.Length; i++)
            {
                updateButton(i);
            }
        }

        /// <summary>
        /// Also publishes whether button i is selected.
        /// </summary>
        protected override void updateButton(int i)
        {
            base.updateButton(i);
            set(key(i, "Selected"), visible[i] && current != String.Empty && values[i] == current ? 1 : 0);
        }
    }
}
