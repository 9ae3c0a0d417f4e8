namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Designates the storing of information about a
    /// binding, for its future unbinding
    /// </summary>
    interface IBinder<T, U> : IBindable where T : class
    {
        //Since UWP is always going to be data bound, we don't need to implement
        //the code for it, that's handled by Microsoft

        /// <summary>
        /// Binds a ViewModel to a View
        /// </summary>
        /// <param name="bindTo">The contract to bind on to</param>
        /// <returns>
        /// The top-level control that is to be assigned for
        /// UI reasons
        /// </returns>
        U BindTo(T bindTo);

        /// <summary>
        /// Unbinds a ViewModel from a View
        /// </summary>
        void Unbind();
    }
}
