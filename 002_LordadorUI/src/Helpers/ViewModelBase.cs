using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lordador.UI.Helpers
{
    /// <summary>
    /// Base class for view models: INotifyPropertyChanged without an MVVM framework library.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for <paramref name="name"/>.
        /// Manual raise for computed / collection-backed properties.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Write path for properties: assigns and raises PropertyChanged only when
        /// the value differs (object.Equals).
        /// </summary>
        /// <returns>True when the value actually changed (and PropertyChanged was raised).</returns>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // object.Equals handles null on either side. Value types are boxed for this
            // comparison.
            if (object.Equals(field, value))
                return false;

            field = value;
            // Raised after the field is assigned, so handlers read the new value.
            OnPropertyChanged(name);
            return true;
        }
    }
}
