using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Binding
{
	/// <summary>A simple Android implementation of _IBinder_.</summary>
	public abstract class JavaSimpleBinder<T, U> : Java.Lang.Object, IBinder<T, U>
		where T : class
		where U : JavaSimpleBinder<T, U>
	{
		/// <summary>The _boundElement_, saved before binding.</summary>
		protected T boundItem;

		protected T BoundItem => boundItem;

		public JavaSimpleBinder()
		{
		}

		/// <summary>
		/// Used by the Android runtime to wrap an existing Java instance.
		/// </summary>
		public JavaSimpleBinder(nint javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>Returns whether or not this _IBinder_ is currently bound.</summary>
		public bool IsBound => boundItem != null;

		/// <summary>Binds to the data element.</summary>
		/// <param name="bindItem">The data to bind.</param>
		public virtual U BindTo(T bindItem)
		{
			boundItem = bindItem;
			// Valid because U is constrained to the deriving type, so callers can chain calls on
			// it.
			return (U)this;
		}

		/// <summary>Unbinds the data element.</summary>
		public void Unbind()
		{
			boundItem = default(T);
		}
	}
}
