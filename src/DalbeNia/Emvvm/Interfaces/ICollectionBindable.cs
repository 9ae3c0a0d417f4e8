using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;
using System.Collections.ObjectModel;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Describes a class that can be bound to a UI container
    /// </summary>
    /// <remarks>
    /// Used to bind external UI-driven sub-classes (such as ViewModelBinder
    /// instances for example)
    /// </remarks>
    interface ICollectionBindable<T, VB, U>
        where T : ObservableViewModel where VB : class, IViewModelBinder<T> where U : ObservableObject
    {
        /// <summary>
        /// Gets a value indicating whether the binder is bound to
        /// something (a view, a control)
        /// </summary>
        /// <value>
        /// true if that is the case; else, false.
        /// </value>
        bool IsBound { get; }

        /// <summary>
        /// Binds a ViewModel to a View
        /// </summary>
        /// <param name="activity">
        /// The activity that is to be used for bindings and interactions
        /// </param>
        /// <param name="context">
        /// The UI context that is to be used for accessing resources and
        /// related variables
        /// </param>
        /// <param name="viewModel">
        /// The ViewModel that contains the logic for controlling the binding
        /// </param>
        /// <param name="viewModelBinder">
        /// A ViewModelBinder that is to be inflated for the binding's sake
        /// </param>
        /// <param name="items">
        /// The ObservableCollection<U> that binds are to be set</param>
        void BindTo(Activity activity, Context context, T viewModel,
                    VB viewModelBinder, ObservableCollection<U> items);

        /// <summary>
        /// Unbinds a ViewModel from a View
        /// </summary>
        void Unbind();
    }
}
