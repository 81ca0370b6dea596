/*
 * Base class implementing INotifyPropertyChanged for view models, with helpers whose property name
 * defaults to the calling member through CallerMemberName. SetProperty writes a backing field and
 * notifies only when the value actually changed, and OnPropertiesChanged announces several names
 * at once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BraneTro.Utils
{
    /// <summary>
    /// ViewModelBase, инкапсулирующая решение проблемы обновлений привязок через базовый класс.
    /// </summary>
    public abstract class UncheckedViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызов события PropertyChanged
        /// </summary>
        /// <param name="propertyName">Имя изменённого свойства, по умолчанию — имя вызывающего свойства</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Virtual so that subclasses can intercept notifications; SetProperty goes through
            // here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Вызов события PropertyChanged для нескольких свойств
        /// </summary>
        /// <param name="propertyNames">Имена измененных свойств</param>
        protected void OnPropertiesChanged(IEnumerable<string> propertyNames)
        {
            // The handler is read once, so every name in the batch goes to the same subscriber
            // list even if handlers are added or removed meanwhile.
            var handler = PropertyChanged;
            if (handler != null)
                propertyNames.ForEach(item => handler(this, new PropertyChangedEventArgs(item)));
        }

        /// <summary>
        /// Вызов события PropertyChanged
        /// </summary>
        /// <param name="propertyName">Имя изменённого свойства, по умолчанию — имя вызывающего свойства</param>
        protected void UncheckedOnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Non-virtual twin of OnPropertyChanged that always raises the event directly,
            // bypassing any override.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Установка нового значения.
        /// Если устанавливаемое значение отличается от текущего, вызывается вызов события PropertyChanged
        /// </summary>
        /// <typeparam name="TValue">Тип значения</typeparam>
        /// <param name="value">Ссылка на значение</param>
        /// <param name="newValue">Новое значение</param>
        /// <param name="propertyName">
        /// Имя изменённого свойства, по умолчанию — имя вызывающего свойства
        /// </param>
        protected void SetProperty<TValue>(ref TValue value, TValue newValue, [CallerMemberName] string propertyName = null)
        {
            // Uses the default equality comparer. For reference types without an Equals override,
            // only a different instance counts as a change, and null replaced by null raises
            // nothing.
            if (EqualityComparer<TValue>.Default.Equals(value, newValue))
                return;

            value = newValue;
            OnPropertyChanged(propertyName);
        }
    }
}
