/*
 * Handles a data source that can be unlocked by any of several licenses, with one checker per
 * license. The subclass creates the checkers, which are built lazily and cached. On a settings
 * change or a key assignment, the saved key is fed to every checker before the base class
 * completes the update. Checker, LicenseState and ExpiredDate all take a single checker chosen by
 * FindChecker. CheckKey tests a key on a freshly built list and remembers the chosen checker in
 * CurrentChecker.
 */
using System;
using System.Collections.Generic;

using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Базовый класст для провайдеров данных с Лицензированием.
    /// </summary>
    public abstract class BaseMultiLicensedDataSource : TradableHelper, ILicensedDataSource
    {
        /// <summary>
        /// Filled on first access to LicenseCheckerInstances and reused afterwards; CheckKey never
        /// touches it.
        /// </summary>
        private IList<ILicenseChecker> m_checkers;

        /// <summary>
        /// Инициализирует новый экземпляр класса по заданным параметрам.
        /// </summary>
        protected BaseMultiLicensedDataSource(string name, string baseDataFolder, bool isDemo = false)
            : base(name, baseDataFolder, isDemo)
        {
        }

        /// <summary>
        /// Возвращает объект проверки лицензии.
        /// </summary>
        protected abstract IList<ILicenseChecker> CreateLicenseCheckers();

        /// <summary>
        /// Получение экземпляра проверки лицензии.
        /// </summary>
        private IEnumerable<ILicenseChecker> LicenseCheckerInstances
        {
            get { return m_checkers ?? (m_checkers = CreateLicenseCheckers()); }
        }

        /// <summary>
        /// Событие на изменения настроек.
        /// </summary>
        /// <param name="value">Новые настройки.</param>
        protected override void OnSettingsChanged(object value)
        {
            base.OnSettingsChanged(value);
            UpdateLicenseState(false);
        }

        /// <summary>
        /// Объект лицензионной информации.
        /// </summary>
        public ILicenseChecker Checker
        {
            get { return FindChecker(LicenseCheckerInstances); }
        }

        /// <see cref="ILicensedDataSource.LicenseState" />
        public LicenseState LicenseState
        {
            get { return FindChecker(LicenseCheckerInstances)?.GetState() ?? LicenseState.Undefined; }
        }

        /// <see cref="ILicensedDataSource.ExpiredDate" />
        public DateTime ExpiredDate
        {
            get { return FindChecker(LicenseCheckerInstances)?.ExpiredDate ?? DateTime.MinValue; }
        }

        /// <summary>
        /// Ключ для проверки активации лицензии.
        /// </summary>
        public string Key
        {
            get { return (Settings as ILicenseSettings)?.Key; }
            set
            {
                if (!(Settings is ILicenseSettings licSettings)) return;
                licSettings.Key = value;
                UpdateLicenseState(true);
            }
        }

        /// <summary>
        /// Тип привязки ключа.
        /// </summary>
        public virtual KeyBindingType KeyBindingType => KeyBindingType.BindToUser;

        /// <summary>
        /// Текущий, ранее проверянный лицензионный ключ.
        /// </summary>
        protected ILicenseChecker CurrentChecker { get; private set; }

        /// <see cref="ILicensedDataSource.CheckKey" />
        public LicenseState CheckKey(string key)
        {
            // A separate list is built so that trying a key leaves the cached checkers, and
            // therefore LicenseState, unchanged; only CurrentChecker records the outcome.
            var licInfos = CreateLicenseCheckers();
            licInfos.ForEachToArray(checker => CheckLicenseState(checker, key));
            CurrentChecker = FindChecker(licInfos);
            return CurrentChecker?.GetState() ?? LicenseState.Undefined;
        }

        /// <summary>
        /// Returns the first checker whose state is neither Licensed nor OneDayMore, or the last
        /// checker if every one is in one of those two states. For example, states Licensed, some
        /// other state, Licensed give the second checker; Licensed then OneDayMore also give the
        /// second, because it is the last. Null when there is no checker: the source then reports
        /// Undefined, a state the Scheduler refuses.
        /// </summary>
        private static ILicenseChecker FindChecker(IEnumerable<ILicenseChecker> checkers)
        {
            ILicenseChecker licInfo = null;
            foreach (var checker in checkers)
            {
                licInfo = checker;
                var state = checker.GetState();
                if (state != LicenseState.Licensed && state != LicenseState.OneDayMore)
                    break;
            }
            return licInfo;
        }

        /// <summary>
        /// Обновление состояния активации лицензии.
        /// </summary>
        protected virtual void CheckLicenseState(ILicenseChecker licInfo, string key)
        {
            // Virtual so a subclass can change how a key is applied; both CheckKey and
            // UpdateLicenseState apply the key to each checker through this method.
            licInfo.Update(key);
        }

        /// <summary>
        /// Обновление состояния лицензии.
        /// </summary>
        protected override void UpdateLicenseState(bool flush)
        {
            // Without ILicenseSettings nothing is updated, not even the base class state;
            // otherwise every cached checker gets the saved key before the base update runs.
            if (!(Settings is ILicenseSettings licSettings)) return;
            LicenseCheckerInstances.ForEachToArray(checker => CheckLicenseState(checker, licSettings.Key));
            base.UpdateLicenseState(flush);
        }
    }
}
