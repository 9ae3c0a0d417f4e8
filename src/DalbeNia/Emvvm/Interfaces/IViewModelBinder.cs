using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Describes a binder that can carry out bindings between a data
    /// and a UI element
    /// </summary>
    interface IViewModelBinder<T> where T : ObservableViewModel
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
        void BindTo(Activity activity, Context context, T viewModel);

        /// <summary>
        /// Unbinds a ViewModel from a View
        /// </summary>
        void Unbind();
    }
}
