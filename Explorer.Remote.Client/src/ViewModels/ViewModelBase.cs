using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Explorer.Remote.Client.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns whether the value changed, so callers can react only to real changes.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // An equal value raises no PropertyChanged, so a binding writing back the same value
            // doesn't start another round of updates.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The null-conditional call reads the event once, so a handler removed at the same
            // moment doesn't cause a null call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
