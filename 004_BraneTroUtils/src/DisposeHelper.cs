/*
 * Reference-counted disposal base: an object starts with one use, each Attach adds one and each
 * Dispose removes one, and when the count reaches zero ProcessDispose moves the state through
 * Disposing to Disposed or Failed around the subclass's Dispose(true). Attach and Dispose
 * serialize on one sync object. Lock hands out a Locker that attaches a use, registers itself as
 * the modification locker and holds its own monitor until disposed, so a final Dispose on another
 * thread waits for that monitor before cleanup runs. The finalizer runs Dispose(false) only if no
 * dispose has started, and it logs failures instead of rethrowing them.
 */
namespace BraneTro.Utils
{
  using System;
  using System.Diagnostics.Contracts;
  using System.Threading;

  /// <summary>
  /// Вспомогательный класс реализации контракта IDisposable.
  /// Позволяет использовать IDisposable-объекты в нескольких потоках кода.
  /// Поток на входе в IDisposable-метод вызывает Attach.
  /// Поток на выходе вызывает Dispose. Если количество вызовов Attach equal количеству вызовов Dispose,
  /// то произодица очистка.
  /// Обработка ошибок в деструкторе добавлена для того чтобы перехватить ошибки.
  /// Так как есть волшебство во взаимодействии С++ и .NET кода, иногда
  /// мы не знаем в какое время и кем будет вызван деструктор.
  /// </summary>  
  /// <remarks>
  /// Прежде чем спросить - зачем это нужно,
  /// стоит рассмотреть множественный компонент архитектуру программы , 
  /// где обменники сигналов живут в одном потоке, а решали живут в другом и пр.
  /// </remarks>
  public abstract class DisposeHelper : IAttachedDisposable
  {
    #region Private/Protected Fields

    /// <summary>
    /// Guards the counter and the state checks in Attach and Dispose; ProcessDispose runs while it
    /// is held.
    /// </summary>
    private readonly object m_contextsSyncObj = new object();

    /// <summary>
    /// Serializes Lock callers, so only one of them at a time reads and replaces the active Locker;
    /// a Locker's Dispose does not take it.
    /// </summary>
    private readonly object m_lockSyncObj = new object();

    /// <summary>
    /// Read once at construction, so a logger set on the facade later is not seen by this instance;
    /// it may be null, and every use checks for that.
    /// </summary>
    private readonly IDisposeHelperLogger m_logger;

    /// <summary>
    /// Volatile, so the finalizer and other threads see the latest state without taking the sync
    /// object.
    /// </summary>
    private volatile DisposeState m_disposeState;

    /// <summary>
    /// The active Locker or null: the Locker constructor sets it and its Dispose clears it, and
    /// Lock and ProcessDispose read it to wait on that Locker's monitor.
    /// </summary>
    private volatile Locker m_modificationLocker;

    private int m_usesCounter;

    #endregion Private/Protected Fields

    #region .ctor/dtor

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="isCritical">Выброс по исключению.</param>
    protected DisposeHelper(bool isCritical = false, bool isCollectingUsage = true)
    {
      // Starts at one because the creator owns the first use, so a single Dispose with no Attach
      // brings the count to zero and cleans up.
      UsesCounter = 1;
      m_logger = DisposeHelperLoggerFacade.Current;
      IsCritical = isCritical;
      IsCollectingUsage = isCollectingUsage;
    }

    #endregion .ctor/dtor

    #region Public properties
    /// <summary>
    /// Посчет использвания.
    /// </summary>
    public int UsesCounter
    {
      get { return m_usesCounter; }
      private set { m_usesCounter = value; }
    }

    public DisposeState DisposeState
    {
      get { return m_disposeState; }
      private set { m_disposeState = value; }
    }

    public bool IsDisposedOrDisposing
    {
      // Compares by enum order, so Disposing and every state declared after it count.
      get { return DisposeState >= DisposeState.Disposing; }
    }

    public bool IsDisposed
    {
      // Excludes Disposing, so an object that is still cleaning up reads false here but true in
      // IsDisposedOrDisposing.
      get { return DisposeState > DisposeState.Disposing; }
    }
    #endregion Public properties

    #region Construction methods

    /// <summary>
    /// If another Locker is active, blocks on its monitor until that Locker is disposed, then
    /// creates a new one; the new Locker holds a use, so the caller must dispose the returned
    /// object to release both the lock and that use.
    /// </summary>
    public IDisposable Lock()
    {
      lock (m_lockSyncObj)
      {
        Locker locker = m_modificationLocker;
        if (locker != null)
        {
          Monitor.Enter(locker);
          Contract.Assert(m_modificationLocker == null);
        }

        try
        {
          return new Locker(this);
        }
        finally
        {
          // The previous locker's monitor is released whether or not the new Locker's construction
          // throws.
          if (locker != null)
          {
            Monitor.Exit(locker);
          }
        }
      }
    }

    #endregion Construction methods

    #region Public with interface methods

    /// <summary>
    /// Valid only while no dispose has started; in any other state the history is logged before the
    /// assertion.
    /// </summary>
    public virtual void Attach()
    {
      lock (m_contextsSyncObj)
      {
        if (DisposeState != DisposeState.None)
        {
          LogContexts("Attach");
        }

        Contract.Assert(DisposeState == DisposeState.None);

        // Each Attach must be matched by one Dispose for the count to get back to zero.
        UsesCounter++;
      }
      // Called after the lock is released, with DebugInfo, which logs the type and current
      // counter.
      NeedDebugInfoAttributeExtensions.PrintDebugInfo(this, DebugInfo);
    }

    public virtual void Dispose()
    {
      // Вход в Dispose может быть из любого места программы
      lock (m_contextsSyncObj)
      {
        if (DisposeState != DisposeState.None)
        {
          LogContexts("Dispose");
        }

        Contract.Assert(DisposeState == DisposeState.None);

        // Последний раз или нет?
        UsesCounter--;
        // Example: created (1), Attach twice (3), then Dispose three times gives 2, 1, 0; only the
        // third call runs cleanup, still inside the sync object.
        if (UsesCounter == 0)
        {
          ProcessDispose();
        }
      }

      NeedDebugInfoAttributeExtensions.PrintDebugInfo(this, DebugInfo);
    }

    /// <summary>
    /// Subclass cleanup; receives true from ProcessDispose and false from the finalizer.
    /// </summary>
    protected abstract void Dispose(bool disposing);

    #endregion Public with interface methods

    #region Helper Methods

    /// <summary>
    /// Деструктор, вызывается из сборщика мусора.
    /// </summary>
    ~DisposeHelper()
    {
      // Logging here depends on IsCritical and on ApplicationState.IsShutdowning being false.
      if (IsCritical && !ApplicationState.IsShutdowning)
      {
        LogContexts("~DisposeHelper");
      }

      // A dispose has already started or finished, so the finalizer does nothing more.
      if (DisposeState != DisposeState.None)
      {
        return;
      }

      DisposeState = DisposeState.Disposing;

      try
      {
        // Failures are caught, set Failed and are logged as warnings, never rethrown, because an
        // exception leaving a finalizer is unhandled on the finalizer thread.
        Dispose(false);
        DisposeState = DisposeState.Disposed;
        UsesCounter = 0;
      }
      catch (Exception exc)
      {
        DisposeState = DisposeState.Failed;

        if (m_logger != null)
        {
          m_logger.Warn(exc);
        }

        // При ошибке в деструкторе ничего делать не надо -
        // это просто невозможно.
      }
    }

    /// <summary>
    /// Дамп лога добавления и удаления использования объекта в случае ошибки.
    /// </summary>
    private void LogContexts(string methodName)
    {
      // Выдадим сообщение ошибки
      var errorMessage = "========" +
                         Environment.NewLine +
                         GetType().FullName + " attach/dispose history from " + methodName + ":" +
                         Environment.NewLine +
                         "========";

      if (m_logger != null)
      {
        m_logger.Debug(errorMessage);
      }
    }

    /// <summary>
    /// Runs with the sync object held and the counter at zero; a failure in Dispose(true) sets
    /// Failed, is logged as an error and is rethrown to the Dispose caller, and finalization is
    /// suppressed in every case.
    /// </summary>
    private void ProcessDispose()
    {
      DisposeState = DisposeState.Disposing;
      try
      {
        try
        {
          Locker locker = m_modificationLocker;
          if (locker != null)
          {
            m_logger?.Debug(string.Format("[DisposeHelper] Wait unlocking '{0}' before dispose.", GetType()));
            // Entering and leaving at once only waits for the current Lock holder to finish before
            // cleanup starts.
            Monitor.Enter(locker);
            Contract.Assert(m_modificationLocker == null);
            Monitor.Exit(locker);
          }

          Dispose(true);
          DisposeState = DisposeState.Disposed;
        }
        catch (Exception exc)
        {
          DisposeState = DisposeState.Failed;
          m_logger?.Error(exc);
          throw;
        }
      }
      finally
      {
        // Диструктор вызывать уже не надо...
        GC.SuppressFinalize(this);
      }
    }

    private void DebugInfo()
    {
      m_logger?.Debug(string.Format("DisposeHelper '{0}' counter = {1}", GetType(), UsesCounter));
    }
    #endregion Helper Methods

    #region Faceless members

    /// <summary>
    /// Выброс по исключению.
    /// </summary>
    protected bool IsCritical { get; set; }
    /// <summary>
    /// Сбор данных об использовании.
    /// </summary>
    protected bool IsCollectingUsage { get; set; }
    #endregion Faceless members

    #region Locker class
    /// <summary>
    /// Enters its own monitor in the constructor and exits it in Dispose, so it must be disposed on
    /// the thread that created it; while it lives it holds one use of the helper.
    /// </summary>
    private sealed class Locker : IDisposable
    {
      private DisposeHelper m_helper;

      public Locker(DisposeHelper helper)
      {
        Monitor.Enter(this);

        m_helper = helper;
        m_helper.Attach();
        m_helper.m_modificationLocker = this;
      }

      public void Dispose()
      {
        Contract.Assert(m_helper != null);
        Contract.Assert(m_helper.m_modificationLocker == this);

        // Cleared before the use is released, so if this release drops the count to zero
        // ProcessDispose finds no locker to wait on.
        m_helper.m_modificationLocker = null;

        m_helper.Dispose();
        m_helper = null;

        // Exited last, after the use is released, which wakes threads blocked in Lock or
        // ProcessDispose.
        Monitor.Exit(this);
      }
    }

    #endregion
  }
}
