/*
 * Ties a single-license data source to one license checker that the subclass creates. The checker
 * is created lazily and then cached. Whenever settings change or Key is assigned, the key stored
 * in settings is passed to the checker's Update, and then the base class finishes its own license
 * update. LicenseState and ExpiredDate read from that cached checker. CheckKey tests a key on a
 * fresh checker instead, so the cached one keeps showing the state of the saved key.
 */
using System;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Базовый класст для провайдеров данных с Лицензированием.
    /// </summary>
    public abstract class BaseLicensedDataSource : TradableHelper, ILicensedDataSource
    {
        /// <summary>
        /// Created on first access through LicenseCheckerInstance and reused after that; stays null
        /// until then.
        /// </summary>
        private ILicenseChecker m_licenseInfo;

        /// <summary>
        /// Возвращает объект проверки лицензии.
        /// </summary>
        protected abstract ILicenseChecker CreateLicenseChecker();

        /// <summary>
        /// Инициализирует новый экземпляр класса по заданным параметрам.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="baseDataFolder"></param>
        protected BaseLicensedDataSource(string name, string baseDataFolder)
            : base(name, baseDataFolder, false)
        {
        }

        /// <summary>
        /// Получение экземпляра проверки лицензии.
        /// </summary>
        private ILicenseChecker LicenseCheckerInstance
        {
            get { return m_licenseInfo ?? (m_licenseInfo = CreateLicenseChecker()); }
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

        /// <see cref="ILicensedDataSource.LicenseState" />
        public LicenseState LicenseState
        {
            get { return LicenseCheckerInstance.GetState(); }
        }

        /// <see cref="ILicensedDataSource.ExpiredDate" />
        public DateTime ExpiredDate
        {
            get { return LicenseCheckerInstance.ExpiredDate; }
        }

        /// <summary>
        /// Ключ для проверки активации лицензии.
        /// </summary>
        public string Key
        {
            // Returns null when the settings object does not implement ILicenseSettings.
            get { return (Settings as ILicenseSettings)?.Key; }
            set
            {
                // Without license settings the new key is dropped and no license update runs.
                if (!(Settings is ILicenseSettings licSettings)) return;
                licSettings.Key = value;
                UpdateLicenseState(true);
            }
        }

        /// <summary>
        /// Тип привязки ключа.
        /// </summary>
        public KeyBindingType KeyBindingType => KeyBindingType.BindToProvider;

        /// <see cref="ILicensedDataSource.CheckKey" />
        public LicenseState CheckKey(string key)
        {
            // A new checker is built on every call, so testing a key never changes what
            // LicenseState or ExpiredDate report.
            var licInfo = CreateLicenseChecker();
            CheckLicenseState(licInfo, key);
            return licInfo.GetState();
        }

        private void CheckLicenseState(ILicenseChecker licInfo, string key)
        {
            licInfo.Update(key);
        }

        /// <summary>
        /// Обновление состояния лицензии.
        /// </summary>
        protected override void UpdateLicenseState(bool flush)
        {
            // The key is read from settings, so it must already be stored there; the Key setter
            // stores it first and then calls this. Without ILicenseSettings, even the base update
            // is skipped.
            if (!(Settings is ILicenseSettings licSettings)) return;
            CheckLicenseState(LicenseCheckerInstance, licSettings.Key);
            base.UpdateLicenseState(flush);
        }
    }
}
