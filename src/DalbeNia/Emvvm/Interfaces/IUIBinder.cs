using Android.App;
using Android.Content;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Designates the storing of information about a binding, for its future unbinding
    /// </summary>
    interface IUIBinder<T> where T : class
    {
        //UWP doesn't have unbinding, as binds get replaced
        //and the UWP system handles binds (de-)initializations

        /// <summary>
        /// Performs the underlying binding operations between the target
        /// contract (ViewModel) and the View
        /// </summary>
        /// <param name="activity">
        /// The activity that's being used as a main UI thread handler
        /// </param>
        /// <param name="context">
        /// The UI context that can be used to access UI elements directly/indirectly
        /// </param>
        /// <param name="bindTo">The object containing the contract that we are binding to</param>
        void BindTo(Activity activity, Context context, T bindTo);

        /// <summary>
        /// Unbinds a ViewModel from a View
        /// </summary>
        void Unbind();

        /// <summary>
        /// Gets a value indicating whether the binder is bound
        /// to a target contract
        /// </summary>
        bool IsBound { get; }
    }

    /// <summary>
    /// Contains implementations for storing a
    /// Binding for usage within an IUIBinder
    /// </summary>
    public interface IUIBinding : IBinding
    {
        //UWP doesn't have unbinding, as binds get replaced
        //and the UWP system handles binds (de-)initializations

        /// <summary>
        /// Determines whether the current bound item
        /// is valid for user interactions, and as such
        /// should be bound to a view
        /// </summary>
        /// <returns>
        /// true if the item can be bound, false otherwise
        /// </returns>
        bool CanBeUsed();

        /// <summary>
        /// Determines whether the current bound item
        /// needs its own layout, as opposed to be reused
        /// from another
        /// </summary>
        /// <returns>
        /// true if the item needs its own layout, false otherwise
        /// </returns>
        bool NeedsView();
    }

    /// <summary>
    /// Property-based variant: CanBeUsed and NeedsView are read as properties instead of called as
    /// methods. It builds on IBindingV2&lt;T&gt;, whose BoundItem has no setter and which has no
    /// OwnsObject, so code written against IUIBinding&lt;T&gt; cannot take an IUIBindingV2&lt;T&gt;
    /// directly.
    /// </summary>
    public interface IUIBindingV2<T> : IBindingV2<T>
    {
        /// <summary>
        /// Gets a value indicating whether the current bound item
        /// is valid for user interactions, and as such
        /// should be bound to a view
        /// </summary>
        bool CanBeUsed { get; }

        /// <summary>
        /// Gets a value indicating whether the current bound item
        /// needs its own layout, as opposed to be reused
        /// from another
        /// </summary>
        bool NeedsView { get; }
    }

    /// <summary>
    /// Typed form of IUIBinding, but it does not derive from it. IDisposable already comes through
    /// IBinding&lt;T&gt;, so listing it again adds no member. CanBeUsed and NeedsView are methods
    /// here, so an implementation may evaluate them anew on each call.
    /// </summary>
    public interface IUIBinding<T> : IBinding<T>, System.IDisposable
    {
        //UWP doesn't have unbinding, as binds get replaced
        //and the UWP system handles binds (de-)initializations

        /// <summary>
        /// Determines whether the current bound item
        /// is valid for user interactions, and as such
        /// should be bound to a view
        /// </summary>
        /// <returns>
        /// true if the item can be bound, false otherwise
        /// </returns>
        bool CanBeUsed();

        /// <summary>
        /// Determines whether the current bound item
        /// needs its own layout, as opposed to be reused
        /// from another
        /// </summary>
        /// <returns>
        /// true if the item needs its own layout, false otherwise
        /// </returns>
        bool NeedsView();
    }
}
