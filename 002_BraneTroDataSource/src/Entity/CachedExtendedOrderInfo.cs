/*
 * Extends the order description from ExtendedOrderInfo with account and security identifiers so it
 * can be stored in the local cache. Both are data members, and IsReference on the data contract
 * makes an instance shared by several owners serialize once and be referenced afterwards. The
 * string constructor leaves all parsing of old-format comments to the base class.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

using JetBrains.Annotations;

namespace BraneTro.DataSource.Entity
{
    /// <summary>
    /// Расширенное описание заявки, добавленной на рынок. Кэшируется,
    /// так что можно менять метод объекта без проблем.
    /// </summary>
    /// <remarks>
    /// Этот класс предназначен для того чтобы хранить информацию о заявке в БД,
    /// так что строковое представление свойств не следует менять.
    /// По тем же причинам стоит ничего не менять и в <see cref="CommentInfoWithPortfolioId"/>.
    /// </remarks>
    [DataContract(IsReference = true)]
    [PublicAPI]
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Local")]
    [SuppressMessage("ReSharper", "AutoPropertyCanBeMadeGetOnly.Local")]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
    public class CachedExtendedOrderInfo : ExtendedOrderInfo
    {
        /// <summary>
        /// Stored as text; nothing in this class sets it, so whoever caches the order must fill it.
        /// </summary>
        [DataMember]
        public string Account { get; set; }

        [DataMember]
        public string SecurityId { get; set; }

        /// <summary>
        /// Leaves Account and SecurityId null; all values come from property setters afterwards.
        /// </summary>
        public CachedExtendedOrderInfo()
        {
        }

        /// <summary>
        /// Конструктор, принимающий строку которая содержит информацию о заявке в старом формате (вида Limit - Note: Signal:Note, TP: 0.00)
        /// </summary>
        /// <param name="oldStyleComment">Комментарий в старом формате</param>
        /// <remarks>
        /// Этот конструктор если по невнимательности создается из строки в "новом формате" срабатывает не так как хочется.
        /// Этот класс предназначен для того чтобы хранить информацию о заявке в БД, значит в нем нечего не меняется. Это отдельный класс.
        /// </remarks>
        public CachedExtendedOrderInfo(string oldStyleComment)
            : base(oldStyleComment)
        {
        }
    }
}
