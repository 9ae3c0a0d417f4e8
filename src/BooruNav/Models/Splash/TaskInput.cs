/*
 * Exposes a label and a placeholder that always stay empty strings, because their setters are
 * private and there is no constructor.
 */
using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.Splash
{
    internal class TaskInput : ObservableObject
    {
        internal string Label { get; private set; } = string.Empty;
        internal string Placeholder { get; private set; } = string.Empty;
    }
}
