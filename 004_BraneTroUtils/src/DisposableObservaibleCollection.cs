/*
 * Observable collection of disposable items that disposes its items whenever it is cleared, and
 * hands Attach, Dispose, Lock and the dispose-state queries to an inner DisposeHelper subclass.
 * Dispose releases one use, and only the last one clears the collection, so every item is then
 * disposed and removed.
 */
namespace BraneTro.Utils
{
  using System;
  using System.Collections.ObjectModel;

  /// <summary>
  /// Observable коллекция c IDisposable элементами.
  /// Реализует механизм освобождения ресурсов.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class DisposableObservaibleCollection<T> : ObservableCollection<T>, IAttachedDisposable
    where T : class, IDisposable
  {
    #region Fields

    private readonly Helper m_helper;

    #endregion

    #region Constructors

    public DisposableObservaibleCollection()
    {
      m_helper = new Helper(this);
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      m_helper.Dispose();
    }

    #endregion

    #region IAttachedDisposable

    public void Attach()
    {
      m_helper.Attach();
    }

    public DisposeState DisposeState
    {
      get { return m_helper.DisposeState; }
    }

    public bool IsDisposedOrDisposing
    {
      // Returns IsDisposed, so a helper that is still in Disposing reads false here.
      get { return IsDisposed; }
    }

    public bool IsDisposed
    {
      get { return m_helper.IsDisposed; }
    }

    #endregion

    public IDisposable Lock()
    {
      return m_helper.Lock();
    }

    protected override void ClearItems()
    {
      // Items are disposed before base.ClearItems removes them, so they are still in the
      // collection while their Dispose runs.
      m_helper.Clear();
      base.ClearItems();
    }

    #region Helper class

    private sealed class Helper : DisposeHelper
    {
      private readonly DisposableObservaibleCollection<T> m_collection;

      public Helper(DisposableObservaibleCollection<T> collection) : base(false, true)
      {
        m_collection = collection;
      }

      protected override void Dispose(bool disposing)
      {
        // Only the explicit path disposes items; from the finalizer the items are left alone.
        if (disposing)
          m_collection.Clear();
      }

      internal void Clear()
      {
        m_collection.ForEachToArray(obj => obj.Dispose());
      }
    }

    #endregion
  }
}
