/*
 * Adds account and security identifiers to the transaction description from
 * CommentInfoWithPortfolioId so it can be cached in the database. Both extra properties are data
 * members of a reference-preserving data contract, so an instance shared by several objects is
 * written once and referenced after that. Parsing of old-format comment strings is left entirely
 * to the base constructor, and this class adds no logic of its own.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

using JetBrains.Annotations;

namespace BraneTro.DataSource.Entity
{
    /// <summary>
    /// Описание транзакции для кэширования, подходит только для предоставления инфы, но не сохранения в состояние слоя
    /// </summary>
    /// <remarks>
    /// Этот класс предназначен для того чтобы хранить информацию о транзакции в БД,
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
    public class CachedCommentInfo : CommentInfoWithPortfolioId
    {
        /// <summary>
        /// Аккаунт с которым связана заявка.
        /// </summary>
        [DataMember]
        public string Account { get; set; }

        /// <summary>
        /// Идентификатор инструмента с которым связана заявка.
        /// </summary>
        [DataMember]
        public string SecurityId { get; set; }

        /// <summary>
        /// Leaves Account and SecurityId null; an empty instance is filled through its property
        /// setters, as neither constructor here assigns them.
        /// </summary>
        public CachedCommentInfo()
        {
        }

        /// <summary>
        /// Конструктор, принимающий строку которая содержит информацию о транзакции в старом формате (вида Limit - Note: Signal:Note, TP: 0.00)
        /// </summary>
        /// <param name="oldStyleComment">Комментарий в старом формате</param>
        /// <remarks>
        /// Этот конструктор если по невнимательности создается из строки в "новом формате" срабатывает не так как хочется.
        /// Этот класс предназначен для того чтобы хранить информацию о транзакции в БД, значит в нем нечего не меняется. Это отдельный класс.
        /// </remarks>
        public CachedCommentInfo(string oldStyleComment)
            : base(oldStyleComment)
        {
        }
    }
}
