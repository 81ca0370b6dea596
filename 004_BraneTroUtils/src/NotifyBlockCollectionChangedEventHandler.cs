/*
 * Handler of TransactionCollection.BlockCollectionChanged.
 */
namespace BraneTro.Utils
{
    /// <summary>
    /// Follows the usual .NET event handler shape: the raising object, then typed event arguments.
    /// </summary>
    public delegate void NotifyBlockCollectionChangedEventHandler<T>(object sender, NotifyBlockCollectionChangedEventArgs<T> e);
}
