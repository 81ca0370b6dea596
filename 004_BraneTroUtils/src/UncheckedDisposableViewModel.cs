/*
 * Adds a tracked, run-once IDisposable pattern to the view model base, where subclasses supply
 * only Dispose(bool). Dispose moves the public DisposeState from Usable through Disposing to
 * Disposed, or to Failed when the subclass cleanup throws.
 */
using System;

namespace BraneTro.Utils
{
    /// <summary>
    /// Представляет ViewModel с поддержкой IDisposable.
    /// </summary>
    public abstract class UncheckedDisposableViewModel : UncheckedViewModelBase, IDisposable
    {
        /// <summary>
        /// Состояние ViewModel.
        /// </summary>
        private volatile DisposeState m_disposeState;

        /// <summary>
        /// Представляет ViewModel с поддержкой IDisposable.
        /// </summary>
        protected UncheckedDisposableViewModel() {}

        /// <summary>
        /// Получает состояние ViewModel.
        /// </summary>
        public DisposeState DisposeState
        {
            get => m_disposeState;
            private set => m_disposeState = value;
        }

        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Производит очищение ViewModel.
        /// </summary>
        public void Dispose()
        {
            // мы не должны освобождать ресурсы больше одного раза, когда приходит к уничтожению данного объекта
            if (DisposeState != DisposeState.Usable)
                return;
            DisposeState = DisposeState.Disposing;

            // A failing Dispose(true) leaves the state at Failed and rethrows, so a later Dispose
            // call returns immediately without retrying the cleanup.
            try
            {
                Dispose(true);
                DisposeState = DisposeState.Disposed;
            }
            catch (Exception)
            {
                DisposeState = DisposeState.Failed;
                throw;
            }
            finally
            {
                // Runs on both the success path and the failure path.
                GC.SuppressFinalize(this);
            }
        }
    }
}
