/*
 * Entity Framework Core context for the local cache of orders, trades and transactions. Each is
 * exposed both as a DbSet and through an in-memory lookup keyed by trade number. All three lookups
 * share the context's lock, and Save takes the same lock, so their database work never
 * interleaves. Automatic change detection is off, so edits to cached entities reach the database
 * only when Save runs detection and writes. Initialize clears transaction links to orders that the
 * cache no longer holds.
 */
using System.Diagnostics.CodeAnalysis;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

using BraneTro.Utils;

namespace BraneTro.DataSource.Entity
{
    /// <summary>
    /// Контекст кеширования информации для источника данных.
    /// </summary>
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
    public sealed class DatasourceDbCache : DbContext, IDataSourceCache
    {
        private readonly DbFindCache<CachedOrderInfo, CachedOrderInfo> m_ordersCache;
        private readonly DbFindCache<CachedTradeInfo, CachedTradeInfo> m_tradesCache;
        private readonly DbFindCache<CachedTransactionInfo, CachedTransactionInfo> m_transactionsCache;

        /// <summary>
        /// When set, the trade and order entities are mapped without their CommissionCurrency
        /// property.
        /// </summary>
        private readonly bool m_oldMode;

        private readonly object m_locker = new object();

        public DatasourceDbCache(DbContextOptions options, bool old = false)
            : base(options)
        {
            m_oldMode = old;
            // With this off, EF Core no longer detects property changes on its own, so Save calls
            // DetectChanges itself before writing.
            ChangeTracker.AutoDetectChangesEnabled = false;

            // The DbContext base constructor has already assigned the DbSet properties, so they
            // can be handed to the caches here.
            m_transactionsCache = new DbFindCache<CachedTransactionInfo, CachedTransactionInfo>(this, Transactions, m_locker);
            m_ordersCache = new DbFindCache<CachedOrderInfo, CachedOrderInfo>(this, Orders, m_locker);
            m_tradesCache = new DbFindCache<CachedTradeInfo, CachedTradeInfo>(this, Trades, m_locker);
        }

        /// <summary>
        /// EF Core builds the model once per cache key; the key includes the old mode so each
        /// context is mapped by its own flag.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.ReplaceService<IModelCacheKeyFactory, ModelCacheKeyFactory>();
        }

        private sealed class ModelCacheKeyFactory : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime) =>
                (context.GetType(), (context as DatasourceDbCache)?.m_oldMode, designTime);
        }

        protected override void OnModelCreating(ModelBuilder mb)
        {
            // Each Info part is stored in its owner's table, and the explicit "Info_" column names
            // fix the layout independently of EF Core's naming conventions.
            mb.Entity<CachedTransactionInfo>()
                .OwnsOne(p => p.Info, sa =>
                {
                    sa.Property(p => p.SecurityId).HasColumnName("Info_SecurityId");
                    sa.Property(p => p.Account).HasColumnName("Info_Account");
                    sa.Property(p => p.ContainerId).HasColumnName("Info_ContainerId");
                    sa.Property(p => p.OrderType).HasColumnName("Info_OrderType");
                    sa.Property(p => p.PortfolioOrderId).HasColumnName("Info_PortfolioOrderId");
                    sa.Property(p => p.Signal).HasColumnName("Info_Signal");
                    sa.Property(p => p.Slippage).HasColumnName("Info_Slippage");
                    sa.Property(p => p.Note).HasColumnName("Info_Note");
                    sa.Property(p => p.TradeName).HasColumnName("Info_TradeName");
                    sa.Property(p => p.ContainerId).HasColumnName("Info_ContainerId");
                });

            var tradeEntity = mb.Entity<CachedTradeInfo>()
                .OwnsOne(p => p.Info, sa =>
                {
                    sa.Property(p => p.SecurityId).HasColumnName("Info_SecurityId");
                    sa.Property(p => p.Account).HasColumnName("Info_Account");
                    sa.Property(p => p.ContainerId).HasColumnName("Info_ContainerId");
                    sa.Property(p => p.OrderType).HasColumnName("Info_OrderType");
                    sa.Property(p => p.PortfolioOrderId).HasColumnName("Info_PortfolioOrderId");
                    sa.Property(p => p.Signal).HasColumnName("Info_Signal");
                    sa.Property(p => p.Slippage).HasColumnName("Info_Slippage");
                    sa.Property(p => p.Note).HasColumnName("Info_Note");
                    sa.Property(p => p.TradeName).HasColumnName("Info_TradeName");
                    sa.Property(p => p.ContainerId).HasColumnName("Info_ContainerId");
                });

            // Order rows carry the same Info columns as transactions and trades, plus the side and
            // the order, stop and take prices.
            var orderEntity = mb.Entity<CachedOrderInfo>()
                .OwnsOne(p => p.Info, sa =>
                {
                    sa.Property(p => p.SecurityId).HasColumnName("Info_SecurityId");
                    sa.Property(p => p.Account).HasColumnName("Info_Account");
                    sa.Property(p => p.ContainerId).HasColumnName("Info_ContainerId");
                    sa.Property(p => p.OrderType).HasColumnName("Info_OrderType");
                    sa.Property(p => p.PortfolioOrderId).HasColumnName("Info_PortfolioOrderId");
                    sa.Property(p => p.Signal).HasColumnName("Info_Signal");
                    sa.Property(p => p.Slippage).HasColumnName("Info_Slippage");
                    sa.Property(p => p.Note).HasColumnName("Info_Note");
                    sa.Property(p => p.TradeName).HasColumnName("Info_TradeName");
                    sa.Property(p => p.ContainerId).HasColumnName("Info_ContainerId");

                    sa.Property(p => p.IsBuy).HasColumnName("Info_IsBuy");
                    sa.Property(p => p.OrderPrice).HasColumnName("Info_OrderPrice");
                    sa.Property(p => p.StopPrice).HasColumnName("Info_StopPrice");
                    sa.Property(p => p.TakePrice).HasColumnName("Info_TakePrice");
                });

            // OwnsOne with a build action returns the builder of the owning entity, so these calls
            // drop CommissionCurrency from the trade and order entities, not from Info.
            if (m_oldMode)
            {
                tradeEntity.Ignore("CommissionCurrency");
                orderEntity.Ignore("CommissionCurrency");
            }
        }

        /// <summary>
        /// Пере-инициализация кэша - проверка информации с новыми данными (на предмет новых способов описания ордеров).
        /// </summary>
        public void Initialize()
        {
            var today = DateTimeUtils.Today;
            // The first call loads every cached transaction into memory.
            foreach (var ti in TransactionsCache.GetAll())
            {
                // Only transactions that have an order link and that IsOldDate reports as old,
                // with a limit of 3 days from today, are examined.
                if (!ti.OrderId.IsEmpty && TransactionOperations.IsOldDate(today, ti, 3 /*days*/))
                {
                    // Passing false only looks the order up; a missing order is not created.
                    if (m_ordersCache.Get(ti.OrderId, false) == null)
                    {
                        // Example: a transaction linked to order 42 and old enough, with no order
                        // 42 in the cache, gets order Id 0; if order 42 is cached, the link stays.
                        // The change exists only in memory until Save runs.
                        ti.OrderId = TradeNumber.Default;
                    }
                }
            }
        }

        #region IDataSourceCache interface members
        public DbSet<CachedOrderInfo> Orders { get; set; }
        public IFastDataStorageCallback<CachedOrderInfo, TradeNumber> OrdersCache => m_ordersCache;

        public DbSet<CachedTradeInfo> Trades { get; set; }
        public IFastDataStorageCallback<CachedTradeInfo, TradeNumber> TradesCache => m_tradesCache;

        public DbSet<CachedTransactionInfo> Transactions { get; set; }
        public IFastDataStorageCallback<CachedTransactionInfo, TradeNumber> TransactionsCache => m_transactionsCache;

        public void Save()
        {
            lock (m_locker)
            {
                // Needed because automatic detection is off; without it, property edits on cached
                // entities would not be written.
                ChangeTracker.DetectChanges();
                SaveChanges();
            }
        }
        #endregion
    }
}
