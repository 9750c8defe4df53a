/*
 * Base class for observable objects. Subclasses raise change notifications by name through
 * OnPropertyChanged and keep ad hoc values in a lazily created name-to-object dictionary via
 * SetParam and GetParam. SetField subscribes to a child object so that the child's changes are
 * re-raised on this object's PropertyChanged, with the child kept as sender. The handler and the
 * dictionary are not serialized, so after binary deserialization both start null and rely on the
 * null checks and lazy creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CellReport.Core
{
    /// <summary>
    /// Ad hoc object parameter mechanics
    /// </summary>
    [Serializable]
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        [NonSerializedAttribute]
        private PropertyChangedEventHandler _propertyChanged;
        [NonSerializedAttribute]
        private Dictionary<string, object> _parameters;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _propertyChanged += value;
            }
            remove
            {
                if (_propertyChanged != null)
                {
                    _propertyChanged -= value;
                }
            }
        }

        protected void SetParam(string name, object value)
        {
            if(_parameters == null)
            {
                _parameters = new Dictionary<string, object>();
            }

            // fd stays null when the name is absent, so a first assignment of null raises no
            // event.
            _parameters.TryGetValue(name, out object fd);

            _parameters[name] = value;

            if (fd != null || value != null)
            {
                OnPropertyChanged(name);
            }

            if (fd != null && value != null && fd.Equals(value))
            {
                OnPropertyChanged(name);
            }
        }

        protected T GetParam<T>(string name)
        {
            if(_parameters != null && _parameters.TryGetValue(name, out object result))
            {
                // A missing name or an unused dictionary yields default(T); a stored value of
                // another type makes the cast throw.
                return (T)result;
            }

            return default(T);
        }

        // Used for tracking objects of a composite type
        protected void SetField<T>(ref T field, T value) where T : NotifyPropertyChanged
        {
            // The old child is unsubscribed before being replaced, so a detached child no longer
            // forwards its events here.
            if (field != null)
            {
                field.PropertyChanged -= OnPropertyChanged;
            }

            field = value;

            if (field != null)
            {
                field.PropertyChanged += OnPropertyChanged;
            }
        }

        internal void RaisePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(sender, e);
        }

        protected virtual void OnPropertyChanged(string name)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            OnPropertyChanged(this, e);
        }

        /// <summary>
        /// The original sender is passed on unchanged, which is how forwarded child events keep the
        /// child as sender.
        /// </summary>
        protected void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(sender, e);
            }
        }
    }
}
