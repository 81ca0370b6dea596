/*
 * An indexable array contract (count, last item, indexer) and an adapter that exposes any IList<T>
 * through it.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Этот интерфейс на нормальном языке называется IArray, но трейсы не хранят имен методов, поэтому название для так называемого mintype.
	/// </summary>
	/// <typeparam name="T">Тип элемента массива.</typeparam>
	public interface IMemberIArrayForMinType<T> : ICloneable
	{
		/// <summary>
		/// Размер массива.
		/// </summary>.
		int Count { get; }

		/// <summary>
		/// Последний элемент.
		/// </summary>
		T Last { get; }

		/// <summary>
		/// Не используется.
		/// </summary>
		int First { get; }

		/// <summary>
		/// Возвращает или задает элемент массива по его индексу.
		/// </summary>
		/// <param name="index">Идекс элементы в массиве.</param>
		/// <returns>Найденное значение элемента.</returns>
		T this[int index]
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Обертка над списком так, как он ведет себя в интерпретаторе.
	/// </summary>
	/// <typeparam name="T">Тип элементов списка.</typeparam>
	public class ListWrapperIArray<T> : IMemberIArrayForMinType<T>
	{
		/// <summary>
		/// The wrapped list; every read and write goes straight to it.
		/// </summary>
		IList<T> _list;

		public ListWrapperIArray(IList<T> list)
		{
			// The list is stored, not copied, so changes made through either reference are visible
			// through both.
			_list = list;
		}

		#region IMemberIArray Members

		public int Count
		{
			get { return _list.Count; }
		}

		public T Last
		{
			// Needs a non-empty list: with Count 0 this reads index -1 of the underlying list.
			get { return _list[Count - 1]; }
		}

		public T this[int index]
		{
			get { return _list[index]; }
			set { _list[index] = value; }
		}

		public int First
		{
			// Always 0, because the wrapper applies no offset.
			get { return 0; }
		}

		#endregion

		#region IInterval Members

		/// <summary>
		/// FirstIndex and LastIndex span the whole list, 0 to Count - 1, so 5 items give 0..4.
		/// Their setters ignore the value.
		/// </summary>
		public int FirstIndex
		{
			get { return 0; }
			set { }
		}

		public int LastIndex
		{
			get { return Count - 1; }
			set { }
		}

		#endregion

		#region ICloneable Members

		public object Clone()
		{
			// Returns the same instance, so a "clone" shares the list and edits through one show
			// in the other.
			return this;
		}

		#endregion
	}
}
