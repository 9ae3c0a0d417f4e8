using DalbeNia.Emvvm.Base;
using System;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Contains implementations for
    /// used by IUIBinder
    /// </summary>
    public interface IBinding : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the instance
        /// is bound to another object
        /// </summary>
        bool IsBound { get; }
        /// <summary>
        /// Gets or sets the item that's bound to an
        /// instance of this class.
        /// </summary>
        ObservableObject BoundItem { get; set; }

        /// <summary>
        /// Determines if the current bound item coincides
        /// with the object provided as parameter
        /// </summary>
        /// <param name="obj">
        /// The object to determine if it's the same to the bound object
        /// </param>
        /// <returns>
        /// true if the object provided is really the one bound, false otherwise
        /// </returns>
        bool OwnsObject(object obj);
    }

    /// <summary>
    /// Contains implementations for
    /// used by IUIBinder
    /// </summary>
    public interface IBindingV2<T> : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the instance
        /// is bound to another object
        /// </summary>
        bool IsBound { get; }
        /// <summary>
        /// Gets the item that's bound to an
        /// instance of this class.
        /// </summary>
        T BoundItem { get; }
    }

    /// <summary>
    /// Generic counterpart of IBinding: BoundItem is typed as T rather than ObservableObject, so T
    /// is not limited to observable objects. Unlike IBindingV2&lt;T&gt;, BoundItem here has a
    /// setter and OwnsObject is part of the contract. It does not inherit IBinding, so an
    /// IBinding&lt;T&gt; cannot be passed where an IBinding is expected.
    /// </summary>
    public interface IBinding<T> : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the instance
        /// is bound to another object
        /// </summary>
        bool IsBound { get; }
        /// <summary>
        /// Gets or sets the item that's bound to an
        /// instance of this class.
        /// </summary>
        T BoundItem { get; set; }

        /// <summary>
        /// Determines if the current bound item coincides
        /// with the object provided as parameter
        /// </summary>
        /// <param name="obj">
        /// The object to determine if it's the same to the bound object
        /// </param>
        /// <returns>
        /// true if the object provided is really the one bound, false otherwise
        /// </returns>
        bool OwnsObject(object obj);
    }
}
