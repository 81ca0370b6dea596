using System;
using System.Text;
using BraneTro.Utils;
// ReSharper disable CommentTypo
// ReSharper disable JoinDeclarationAndInitializer
// ReSharper disable UseDeconstruction
// ReSharper disable ForCanBeConvertedToForeach
// ReSharper disable AccessToModifiedClosure
// ReSharper disable InconsistentNaming
// ReSharper disable StringLiteralTypo
// ReSharper disable RedundantArgumentDefaultValue
// ReSharper disable UnusedMember.Local
// ReSharper disable RedundantAssignment
// ReSharper disable RedundantArgumentDefaultValue

namespace BraneTro.DataSource
{
    /// <summary>
    /// Обертка для ILicenseChecker. Работает через обратные вызовы.
    /// Этот специальный для лимитов.
    /// Это - чтобы не тягать лишнюю DLL в лоаддере (ибо DataSourceHelper.DLL содержит между прочим множество вещей, связанных с гуем).
    /// </summary>
    public sealed class LimitLicenseChecker: ILicenseChecker
    {
        private static readonly string[] s_blackList = null;

        public LimitLicenseChecker(Func<string> loginCallback, string rtsgate)
        {
            m_keyword = Encoding.ASCII.GetBytes(rtsgate);
            ExpiredDate = m_defaultExpiredDate;
            m_loginCallback = loginCallback;
        }
        private int GetInitHash()
        {
            return m_keyword[0] | m_keyword[1] << 8 | m_keyword[2] << 16 | m_keyword[3] << 24;
        }

        #region ILicenseChecker Members

        private int InitHash => GetInitHash();

        public void Update(string key)
        {
            this.m_key = key;

            if (s_blackList != null && Array.IndexOf (s_blackList, key) >= 0)
            {
                IsValid = true;
                return;
            }

            ExpiredDate = m_defaultExpiredDate;
            IsValid = !string.IsNullOrEmpty(key) && UpdateInternal();
        }

        private bool UpdateInternal()
        {
            if (!Guid.TryParse(m_key, out var guid)) return false;
            int realHash = GetInitHash();
            byte[] b = guid.ToByteArray();
            int p = (b[3] << 24) | (b[2] << 16) | (b[1] << 8) | b[0];
            short h = (short)((b[5] << 8) | b[4]);
            var h1 = (short)((b[7] << 8) | b[6]);
            if (h1 != (realHash >> 16 & 0xFFFF)) return false;

            int hash = (h ^ realHash) & 0xFFFF;
            var rnd = new Random(hash);
            int k1 = rnd.Next();
            int k2 = rnd.Next();
            int q = p ^ k2;
            int r = (b[8] ^ k1) & 0xF | ((b[9] ^ k1 >> 4) & 0xF) << 4 | ((b[10] ^ k1 >> 8) & 0xF) << 8 | ((b[11] ^ k1 >> 12) & 0xF) << 12 | ((b[12] ^ k1 >> 16) & 0xF) << 16 | ((b[13] ^ k1 >> 20) & 0xF) << 20 | ((b[14] ^ k1 >> 24) & 0xF) << 24 | ((b[15] ^ k1 >> 28) & 0xF) << 28;
            if (q != r) return false;

            int day = q & 0x1F;
            int month = q >> 5 & 0xF;
            int year = (q >> 9 & 0xF) + 2010;
            NameHash = q >> 16 & 0xFFFF;
            ExpiredDate = new DateTime(year, month, day);
            return true;
        }

        public bool IsLoginEqual(string login)
        {
            if (string.IsNullOrEmpty(login))
                return false;
            var hash = AppUtils.GetHashCode32(login);
            var strHash = (hash & 0xFFFF ^ (hash >> 16) & 0xFFFF);
            return NameHash == strHash;
        }

        public DateTime ExpiredDate { get; private set; }
        public int NameHash { get; private set; }
        public bool IsValid { get; private set; }

        public LicenseState GetState()
        {
            string login = m_loginCallback();

            var result = LicenseState.Valid;


            if (string.IsNullOrEmpty(m_key))
            {
                result = LicenseState.NoKey;
            }
            else if (!IsValid)
            {
                if (!string.IsNullOrEmpty (login) && IsLoginEqual(login))
                {
                    TimeSpan diff = DateTime.Now.Subtract(ExpiredDate);

                    result =
                        DateTime.Today <= ExpiredDate
                            ? LicenseState.InvalidLimitations
                            : diff.Days <= ExtraDays ? LicenseState.ExpiredLicense : LicenseState.Expired;
                }
                else
                {
                    result = LicenseState.InvalidUser;
                }
            }
            return result;
        }
        #endregion


        /// <summary>
        /// Получить ключ.
        /// </summary>
        private readonly byte[] m_keyword;

        private string m_key;

        /// <summary>
        /// Дополнительный срок в днях в конце которого можно работать платформе или получать котировки.
        /// </summary>
        private const int ExtraDays = 4;

        /// <summary>
        /// Дата истечения срока полной работы.
        /// </summary>
        private readonly DateTime m_defaultExpiredDate = new DateTime(2010, 5, 15);

        private readonly Func<string> m_loginCallback;
    }
}
