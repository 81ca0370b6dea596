/*
 * Defines a marker attribute for classes and structs, which subclasses do not inherit, plus two
 * wrapper classes that carry it. Wrapping any value in NotClearableContainer or its generic form
 * puts it inside an object whose type carries the marker. Both containers are serializable and
 * have parameterless constructors.
 */
using System;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Не очищать значения полей с данным атрибутом и не очищать объекты класса/структуры
    /// </summary>    
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class NotClearableAttribute : Attribute
    {
        public NotClearableAttribute()
        {
        }
    }

    /// <summary>
    /// Контейнер-оболочка, защищающая произвольные данные от очищающей рефлексии
    /// </summary>
    [Serializable]
    [NotClearable]
    public sealed class NotClearableContainer<T>
    {
        public T Content { get; set; }

        public NotClearableContainer()
        {
        }

        public NotClearableContainer(T content)
        {
            Content = content;
        }
    }

    /// <summary>
    /// Контейнер-оболочка, защищающая произвольные данные от очищающей рефлексии
    /// </summary>
    [Serializable]
    [NotClearable]
    public sealed class NotClearableContainer
    {
        public object Content { get; set; }

        public NotClearableContainer()
        {
        }

        public NotClearableContainer(object content)
        {
            Content = content;
        }
    }
}
