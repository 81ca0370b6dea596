/*
 * A keyed cache of values that are edited through interim values between BeginUpdate and
 * EndUpdate.
 */
using System.Collections.Generic;

namespace BraneTro.Utils.Cache
{
    public interface IDataCache<TKey, TValue, TInterimValue> : IEnumerable<TValue>
    {
        TValue Find(TKey key);

        TInterimValue BeginUpdate(TKey key);

        void EndUpdate(TKey key, TInterimValue obj);
    }
}
