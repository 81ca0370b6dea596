/*
 * Buffers items from any thread and hands them in batches to a processing delegate, normally on
 * one background worker thread. The worker starts at construction for Highest priority, otherwise
 * on the first Enqueue. The worker waits on the monitor while the queue is empty. Otherwise it
 * moves a run of consecutive groupable items into a private batch under the lock, then calls the
 * delegate outside the lock. Dispose sets a flag and pulses the monitor so a waiting worker
 * returns. The public ProcessData drains one batch on the caller's thread, which is the only way
 * items get processed when useThread is false.
 */
namespace BraneTro.DataSource
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;

	using Microsoft.Extensions.Logging;

	using BraneTro.Logging;
	using BraneTro.Utils;

	/// <summary>
	/// Класс очереди данных с отдельным потоком для их обработки.
	/// </summary>
	/// <typeparam name="T">Тип пакета, передаваемых для обработки.</typeparam>
	public class MessageQueue<T> : IDisposable
		where T : class
    {
        /// <summary>
        /// One logger shared by every closed generic type of this queue, used only by the worker to
        /// report exceptions.
        /// </summary>
        private static readonly ILogger s_log = LoggerManager.GetLogger<MessageQueue<T>>();

		/// <summary>
		/// Делегат проверки, можно ли пакеты объединить в один.
		/// </summary>
		/// <param name="obj1">Первый объект.</param>
		/// <param name="obj2">Второй объект.</param>
		/// <returns>Можно ли эти объекты объединить.</returns>
		public delegate bool CheckGroupDelegate(T obj1, T obj2);

        /// <summary>
        /// Делегат обработки одного пакета.
        /// </summary>
        /// <param name="queue">Пакет.</param>
        public delegate void ProcessDelegate(T queue);

        /// <summary>
        /// Делегат обработки объединённых вместе пакетов.
        /// </summary>
        /// <param name="queue">Объединённый пакет.</param>
        public delegate void ProcessGroupDelegate(Queue<T> queue);

        /// <summary>
        /// Делегат обработки объединённых вместе пакетов.
        /// </summary>
        /// <param name="queue">Объединённый пакет.</param>
        public delegate void ProcessGroupDelegate2(Queue<T> queue, bool isTooMuchMessages);

        /// <summary>
        /// Used twice: as the backlog size above which ProcessGroupDelegate2 gets true, and as the
        /// millisecond timeout between re-checks in WaitForEmpty.
        /// </summary>
        private const int MaxWaitMessages = 100;
		/// <summary>
		/// Set only by the ProcessGroupDelegate constructors; the ProcessGroupDelegate2
		/// constructors leave it null. ProcessData calls whichever of the two is non-null.
		/// </summary>
		private readonly ProcessGroupDelegate m_groupDelegate;

        private readonly ProcessGroupDelegate2 m_groupDelegate2;

        /// <summary>
        /// When null, every pending item goes into one batch.
        /// </summary>
        private readonly CheckGroupDelegate m_checkDelegate;
		/// <summary>
		/// Guards m_queue and serves as the monitor for Wait and PulseAll between producers, the
		/// worker and WaitForEmpty.
		/// </summary>
		private readonly object m_locker = new object();
		private readonly Queue<T> m_queue = new Queue<T>();
		/// <summary>
		/// Volatile so the worker loop sees Dispose without taking the lock.
		/// </summary>
		private volatile bool m_isDisposed;
		private Thread m_thread;
		private readonly ThreadPriority m_priority;
		private readonly bool m_useThread;
		private readonly string m_threadName;
        /// <summary>
        /// One-shot delay read by the worker before its next batch. It is reset to zero after
        /// sleeping, so a second SetPenalty before then replaces the first value rather than adding
        /// to it.
        /// </summary>
        private volatile int m_penaltyMs = 0;

        /// <summary>
        /// Конструктор класса <see cref="MessageQueue{T}"/>.
        /// </summary>
        /// <param name="groupDlg">Делегат обработки пакетов по-одному.</param>
        /// <param name="useThread">Использовать ли отдельный поток.</param>
        /// <param name="threadName">Имя потока.</param>
        public MessageQueue(ProcessDelegate groupDlg, bool useThread = true, string threadName = null, ThreadPriority priority = ThreadPriority.Normal)
            : this(queue =>
                       {
                           // Adapts a per-item handler to the batch path by draining the batch
                           // item by item. This empties the batch, as the worker's asserts expect.
                           // A null check delegate is passed, so every pending item joins one
                           // batch.
                           while (queue.Count > 0)
                           {
                               groupDlg(queue.Dequeue());
                           }
                       },
				null, useThread, threadName, priority)
        {
        }

        /// <summary>
        /// Конструктор класса <see cref="MessageQueue{T}" />.
        /// </summary>
        /// <param name="groupDlg">The group DLG.</param>
        /// <param name="checkGroupDelegate">The check group delegate.</param>
        /// <param name="priority">The priority.</param>
        public MessageQueue(ProcessGroupDelegate groupDlg, CheckGroupDelegate checkGroupDelegate, ThreadPriority priority)
			: this(groupDlg, checkGroupDelegate, true, null, priority)
		{
		}

		/// <summary>
		/// Конструктор класса <see cref="MessageQueue{T}"/>.
		/// </summary>
		/// <param name="groupDlg">Делегат обработки объединённых вместе пакетов.</param>
		/// <param name="checkGroupDelegate">Проверочный делегат, что можно объединять пакеты.</param>
		/// <param name="useThread">Использовать ли отдельный поток.</param>
		/// <param name="threadName">Имя потока.</param>
		public MessageQueue(ProcessGroupDelegate groupDlg, CheckGroupDelegate checkGroupDelegate = null, bool useThread = true, string threadName = null, ThreadPriority priority = ThreadPriority.Normal)
		{
			// Checked only in debug builds; a null delegate in release shows up later as no
			// processing at all.
			Debug.Assert(groupDlg != null);

			m_groupDelegate = groupDlg;
			m_checkDelegate = checkGroupDelegate;
			m_useThread = useThread;
			m_threadName = threadName;
			m_priority = priority;

            // Only Highest priority gets its thread up front; every other priority defers thread
            // creation to the first Enqueue.
            if (m_priority == ThreadPriority.Highest)
                StartThread();
        }

        /// <summary>
        /// Конструктор класса <see cref="MessageQueue{T}" />.
        /// </summary>
        /// <param name="groupDlg">The group DLG.</param>
        /// <param name="checkGroupDelegate">The check group delegate.</param>
        /// <param name="priority">The priority.</param>
        public MessageQueue(ProcessGroupDelegate2 groupDlg, CheckGroupDelegate checkGroupDelegate, ThreadPriority priority)
            : this(groupDlg, checkGroupDelegate, true, null, priority)
        {
        }

        /// <summary>
        /// Конструктор класса <see cref="MessageQueue{T}"/>.
        /// </summary>
        /// <param name="groupDlg">Делегат обработки объединённых вместе пакетов.</param>
        /// <param name="checkGroupDelegate">Проверочный делегат, что можно объединять пакеты.</param>
        /// <param name="useThread">Использовать ли отдельный поток.</param>
        /// <param name="threadName">Имя потока.</param>
        public MessageQueue(ProcessGroupDelegate2 groupDlg, CheckGroupDelegate checkGroupDelegate = null, bool useThread = true, string threadName = null, ThreadPriority priority = ThreadPriority.Normal)
        {
            Debug.Assert(groupDlg != null);

            // m_groupDelegate stays null here, so only this delegate runs and it also receives the
            // backlog flag.
            m_groupDelegate2 = groupDlg;
            m_checkDelegate = checkGroupDelegate;
            m_useThread = useThread;
            m_threadName = threadName;
            m_priority = priority;

            if (m_priority == ThreadPriority.Highest)
                StartThread();
        }

        /// <summary>
		/// Освобождение ресурсов.
		/// </summary>
		public void Dispose()
		{
			// The flag is set before the pulse, so a worker woken by it sees the flag and returns.
			// Items still queued are not processed, and the thread is not joined.
			m_isDisposed = true;

			// для вывода из ожидания потока при Wait
			lock (m_locker)
			{
				Monitor.PulseAll(m_locker);
			}
        }

        /// <summary>
        /// Добавить задержку перед обработкой данных.
        /// </summary>
        public void SetPenalty(int penaltyMs)
        {
            // Not locked or accumulated; the last value written before the worker's next iteration
            // wins.
            m_penaltyMs = penaltyMs;
        }

        /// <summary>
        /// Цикл разбора очереди.
        /// Выходим по сигналу из потока.
        /// </summary>
        private void ProcessThread()
		{
            // Reused across iterations. Every exit path from an iteration leaves it empty: the
            // delegate drains it, or the catch blocks clear it.
            var curQueue = new Queue<T>();

            while (!m_isDisposed)
			{
				try
				{
                    // The sleep runs outside the lock, so producers keep enqueueing during the
                    // penalty.
                    if (m_penaltyMs > 0)
                    {
                        Thread.Sleep(m_penaltyMs);
                        m_penaltyMs = 0;
                    }

                    lock (m_locker)
                    {
                        // Wait releases the lock. A wake-up caused by Enqueue collects nothing in
                        // this iteration: the empty batch is skipped by ProcessData, and the next
                        // loop pass does the collecting. The flag is read again under the lock: a
                        // Dispose that ran after the loop head has already sent its only pulse.
                        if (m_queue.Count == 0)
                        {
                            if (!m_isDisposed)
                                Monitor.Wait(m_locker);
                            if (m_isDisposed)
                            {
                                return;
                            }
                        }
                        else
                        {
                            Debug.Assert(curQueue.Count == 0);
                            CollectData(curQueue);
                        }
                    }

                    // Runs outside the lock so producers are not blocked while a batch is handled.
                    ProcessData(curQueue);

					Debug.Assert(curQueue.Count == 0);
				}
				catch (ThreadAbortException e)
				{
					// The batch in progress is dropped; items left in m_queue stay for later
					// iterations.
					LoggerManager.Error(s_log, e.Message);
					curQueue.Clear();
                }
                catch (Exception e)
                {
                    // Under test the exception is rethrown after breaking into the debugger, which
                    // ends the worker thread. Otherwise it is logged, the rest of the batch is
                    // discarded and the loop carries on.
                    if (TestHistoryStorage.IsTesting)
                    {
                        Debugger.Break();
                        throw;
                    }
                    LoggerManager.Error(s_log, e.Message, e);
					curQueue.Clear();
				}
			}
		}

        private void ProcessData(Queue<T> curQueue)
        {
            if (curQueue.Count > 0)
            {
				m_groupDelegate?.Invoke(curQueue);
                // The flag is true when more than 100 items are still waiting in m_queue after
                // this batch was collected. For example, a batch of 10 taken while 150 remain
                // gives true.
                m_groupDelegate2?.Invoke(curQueue, m_queue.Count > MaxWaitMessages);
            }
        }

		/// <summary>
		/// Monitor locks are re-entrant, so calling this from inside the worker's lock does not
		/// block.
		/// </summary>
		private void CollectData(Queue<T> curQueue)
        {
            // сгруппируем пакеты
            // если есть делегат проверки и разрешает - группируем
            // если делегата проверки нет - группируем
            // такое разделение нужно для корректной работы стартовых пакетов - с полным
            // списком данных - иначе их, скорее всего, будет некому обработать

            lock (m_locker)
            {
                // The first item is always taken, because previous starts as null. After that each item
                // joins only if the check delegate accepts the pair of previous and next item. The
                // run stops at the first refusal and leaves the refused item at the head for the
                // next batch. Example: queue A, B, C with check(A,B) true and check(B,C) false
                // gives batch A, B; C goes in a later batch. A null item makes previous null again, so
                // the item after it is always taken.
                T previous = default;

                while (m_queue.Count > 0)
                {
                    T next = m_queue.Peek();

                    if (previous == null || m_checkDelegate == null || m_checkDelegate(previous, next))
                    {
                        m_queue.Dequeue();
                        curQueue.Enqueue(next);
                    }
                    else
                    {
                        break;
                    }

                    previous = next;
                }
            }
        }

        /// <summary>
        /// Обработать данные в очереди немедленно.
        /// </summary>
        public void ProcessData()
        {
            // Uses a fresh batch and takes one groupable run, exactly like one worker iteration;
            // items after the first refusal stay queued.
            var curQueue = new Queue<T>();

            CollectData(curQueue);

            ProcessData(curQueue);
        }

		/// <summary>
		/// Добавление объекта в очередь.
		/// </summary>
		/// <param name="obj">объект.</param>
		public void Enqueue(T obj)
		{
			lock (m_locker)
			{
				// Starting the thread inside the lock ensures concurrent first Enqueue calls
				// create only one worker.
				StartThread();

				m_queue.Enqueue(obj);

				// пульс, чтобы проверить, не нужно ли завершить ожидание событий в потоке
				Monitor.PulseAll(m_locker);
			}
		}

		private void StartThread()
		{
			// Without a thread nothing drains the queue except explicit ProcessData calls.
			// m_thread is never reset, so at most one worker is ever created per queue.
			if (m_useThread && m_thread == null)
			{
				m_thread = BraneTro.Utils.Profiling.ThreadProfiler.Create(ProcessThread);
                // The default name uses the item type's short name, for example "MQ<String>" when
                // T is string.
                m_thread.Name = m_threadName ?? "MQ<" + typeof(T).Name + ">";
				// A background thread does not keep the process alive at exit.
				m_thread.IsBackground = true;
				m_thread.Priority = m_priority;
                m_thread.Start();
			}
		}

		/// <summary>
		/// Пуста ли очередь.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				lock (m_locker)
				{
					return m_queue.Count == 0;
				}
			}
		}

		/// <summary>
		/// Ожидание очистки очереди.
		/// </summary>
		public void WaitForEmpty()
		{
			lock (m_locker)
			{
				// Nothing pulses when the queue empties, so the 100 ms timeout drives the
				// re-check. It returns once the worker has taken the items into a batch, possibly
				// before that batch has been processed.
				while (m_queue.Count != 0)
					Monitor.Wait(m_locker, MaxWaitMessages);
			}
		}

		/// <summary>
		/// Очистка очереди.
		/// </summary>
		public void Clear()
		{
			lock (m_locker)
			{
				// Only pending items are discarded; a batch the worker has already collected is
				// still processed.
				m_queue.Clear();
			}
		}
	}
}
