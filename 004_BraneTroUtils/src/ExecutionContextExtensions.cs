/*
 * Runs an action at once when the execution context reports that the calling thread has access,
 * and otherwise queues it through the context's InvokeAsync without waiting.
 */
namespace BraneTro.Utils
{
  using System;
  using System.Diagnostics.CodeAnalysis;

  [SuppressMessage("ReSharper", "AccessToModifiedClosure")]
  public static class ExecutionContextExtensions
  {
    [SuppressMessage("ReSharper", "CanBeReplacedWithTryCastAndCheckForNull")]
    public static void CheckAccessInvokeAsync(this IExecutionContext executionContext, Action action)
    {
      if (executionContext.CheckAccess())
        action();
      else
        executionContext.InvokeAsync(action);
    }
  }
}
