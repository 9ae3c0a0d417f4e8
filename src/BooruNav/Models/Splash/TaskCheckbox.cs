/*
 * Holds a labeled checkbox state that only SetChecked changes after construction.
 */
using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.Splash
{
    internal sealed class TaskCheckbox : ObservableObject
    {
        internal string Label { get; private set; } = string.Empty;
        internal bool Checked { get; private set; }

        internal TaskCheckbox(string label, bool isChecked = false)
        {
            Label = label;
            Checked = isChecked;
        }

        /// <summary>
        /// Assigns the auto-property directly rather than through SetProperty, so this call raises
        /// no change notification.
        /// </summary>
        internal void SetChecked(bool value)
        {
            Checked = value;
        }
    }
}
