/*
 * Serializable change-notification base. SetProperty stores a new value and raises PropertyChanged
 * only when the value differs under the type's default equality comparer. For example, setting 5
 * over 5 does nothing, while setting 5 over 3 stores the value and raises the event with the
 * property's name.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BraneTro.Utils
{
    [Serializable]
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        /// <summary>
        /// Not serialized, so subscribers never travel with the object and a deserialized instance
        /// starts with none; the null-conditional raise handles that.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler m_propertyChanged;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { lock (this) { m_propertyChanged += value; } }
            remove { lock (this) { m_propertyChanged -= value; } }
        }

        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            m_propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void ClearPropertyChanged()
        {
            m_propertyChanged = null;
        }

        protected void SetProperty<TValue>(ref TValue value, TValue newValue, [CallerMemberName] String propertyName = null)
        {
            if (!EqualityComparer<TValue>.Default.Equals(value, newValue))
            {
                value = newValue;
                OnPropertyChanged(propertyName);
            }
        }
    }
}
