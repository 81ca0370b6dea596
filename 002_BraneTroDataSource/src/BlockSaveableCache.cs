/*
 * Collects every value added to the cache between BeginBlock and EndBlock and gives them to
 * ValuesAdded subscribers as one batch when EndBlock is called.
 */
using System.Collections.Generic;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Класс сохранения свечей тикету.
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    public class BlockSaveableCache<TKey, TValue>
        : SeparateSaveableCache<TKey, TValue>
        where TValue : IStorable, new()
    {
        public delegate void BlockNotifier(IEnumerable<TValue> value);

        /// <summary>
        /// Событие при добавлении блока.
        /// </summary>
        public event BlockNotifier ValuesAdded;

        /// <summary>
        /// EndBlock passes this same list, not a copy, and the next BeginBlock clears it, so a
        /// subscriber that keeps values must copy them during the call.
        /// </summary>
        private readonly List<TValue> m_curValues = new List<TValue>();

        /// <summary>
        /// <see cref="SeparateSaveableCache{TKey,TValue}.SeparateSaveableCache" />
        /// </summary>
        public BlockSaveableCache(string cacheName, string cacheDateFormat, string rootFolder)
            : base(cacheName, cacheDateFormat, rootFolder)
        {
        }

        /// <summary>
        /// Начинает новый блок.
        /// </summary>
        public void BeginBlock()
        {
            m_curValues.Clear();
        }

        /// <see cref="SeparateSaveableCache{TKey,TValue}.OnValueAdded" />
        protected override void OnValueAdded(TValue value)
        {
            base.OnValueAdded(value);
            m_curValues.Add(value);
        }

        /// <summary>
        /// Завершает выполнение блока.
        /// </summary>
        public void EndBlock()
        {
            // The list is not cleared here, so without a following BeginBlock, later values are
            // added to the previous block's values.
            ValuesAdded?.Invoke(m_curValues);
        }
    }
}
