using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Binding
{
	/// <summary>A simple implementation of _IBinder_.</summary>
	public abstract class SimpleBinder<T> : IBinder<T, SimpleBinder<T>> where T : class
	{
		/// <summary>The _boundElement_, saved before binding.</summary>
		private T boundItem;

		/// <summary>Returns whether or not this _IBinder_ is currently bound.</summary>
		public bool IsBound => boundItem != null;

		/// <summary>Binds to the data element.</summary>
		/// <param name="bindItem">The data to bind.</param>
		public SimpleBinder<T> BindTo(T bindItem)
		{
			// Binding null leaves IsBound false, the same as calling Unbind.
			boundItem = bindItem;
			// Returned so callers can chain calls after binding.
			return this;
		}

		/// <summary>Unbinds the data element.</summary>
		public void Unbind()
		{
			boundItem = default(T);
		}
	}
}
