/*
 * Holds one process-wide logger that DisposeHelper instances read when they are constructed; it is
 * null until SetLogger is called and can be replaced at any time.
 */
namespace BraneTro.Utils
{
  /// <summary>
  /// Singleton-фасад для логирования ошибок, связанных с Dispose.
  /// </summary>
  public static class DisposeHelperLoggerFacade
  {
    /// <summary>
    /// Current singleton-экземпляра логгера.
    /// </summary>
    public static IDisposeHelperLogger Current { get; private set; }

    /// <summary>
    /// Установить singleton-экземпляра логгера.
    /// </summary>
    /// <param name="logger">Singleton-экземпляр логгера.</param>
    public static void SetLogger(IDisposeHelperLogger logger)
    {
      Current = logger;
    }

  }
}
