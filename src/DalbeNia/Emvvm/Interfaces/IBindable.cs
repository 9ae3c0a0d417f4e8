namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Describes a class that can be bound to a UI container
    /// </summary>
    /// <remarks>
    /// Used to bind external UI-driven sub-classes (such as ViewModelBinder
    /// instances for example)
    /// </remarks>
    public interface IBindable
    {
        /// <summary>
        /// Gets a value indicating whether the binder is bound to
        /// something (a view, a control)
        /// </summary>
        /// <value>
        /// true if that is the case; else, false.
        /// </value>
        bool IsBound { get; }
    }
}
