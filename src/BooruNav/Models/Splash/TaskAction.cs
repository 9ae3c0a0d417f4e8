/*
 * Pairs a label with a callback that receives the splash screen's checkboxes when the action is
 * clicked.
 */
using System;
using System.Collections.Generic;
using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.Splash
{
    internal sealed class TaskAction : ObservableObject, IDisposable
    {
        internal string Label { get; private set; } = string.Empty;
        /// <summary>
        /// Starts as a no-op, but the constructor always replaces it with the passed delegate.
        /// </summary>
        private Action<IEnumerable<TaskCheckbox>> OnClick { get; set; } = (taskCheckboxes) => { };

        internal TaskAction(string label, Action<IEnumerable<TaskCheckbox>> onClick)
        {
            Label = label;
            OnClick = onClick;
        }

        internal void Clicked(IEnumerable<TaskCheckbox> taskCheckboxes)
        {
            OnClick.Invoke(taskCheckboxes);
        }

        public void Dispose()
        {
            // Clears both members; Clicked must not be called after Dispose, since OnClick is then
            // null.
            Label = null;
            OnClick = null;
        }
    }
}
