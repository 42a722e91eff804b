using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace GarreTra.Core
{
    /// <summary>
    /// Base for objects that UI bindings observe; SetProperty stores a value and raises
    /// PropertyChanged for it.
    /// </summary>
    public abstract class BindingsNotifierObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged, but only when it differs from the field,
        /// unless forceUpdate is set. The action runs after the value is stored and before the
        /// event. Returns whether the value was stored.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, Action action = null, bool forceUpdate = false,
            bool includeStackTrace = false,
            [CallerMemberName] string propertyName = null,
            [CallerFilePath] string callerFilePath = null)
        {
            if (!forceUpdate && EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;

            // The entry is attributed to the property's owner file and name, not to this method.
            Log.Info(includeStackTrace
                    ? $"{propertyName} = {value}{Environment.NewLine}{new StackTrace(1, true)}"
                    : $"{propertyName} = {value}",
                callerFilePath, propertyName);

            action?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
