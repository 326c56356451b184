/*
 * Base class for view models that raise PropertyChanged when a backing field changes. Property
 * setters call SetProperty, which fills in the caller's member name as the property name. An event
 * is raised only when the old and new values differ, unless the second overload is told to ignore
 * equality.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MediaViewer.Properties
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string? propertyName = null)
        {
            // Equals here is the static object.Equals, so two nulls count as equal and value types
            // are compared after boxing.
            if (!Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

        /// <summary>
        /// With ignore set, raises even when the value is equal; alsoNotify is raised with the property.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue, bool ignore, string alsoNotify, [CallerMemberName] string? propertyName = null)
        {
            if (!ignore && Equals(field, newValue)) return false;
            field = newValue;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(alsoNotify));
            return true;
        }

        /// <summary>
        /// Raises the event without touching any field, for example after state that a property
        /// reads from has changed elsewhere.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
