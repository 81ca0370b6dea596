using System;
using BraneTro.Utils;
// ReSharper disable AccessToModifiedClosure
// ReSharper disable InconsistentNaming
// ReSharper disable StringLiteralTypo
// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedMember.Local
// ReSharper disable CommentTypo
// ReSharper disable JoinDeclarationAndInitializer
// ReSharper disable UseDeconstruction
// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable RedundantAssignment
// ReSharper disable RedundantArgumentDefaultValue

namespace BraneTro.DataSource
{
	/// <summary>
	/// Обертка для ILicenseChecker. Работает через обратные вызовы.
	/// Это - чтобы не тягать лишнюю DLL в лоаддере (ибо DataSourceHelper.DLL содержит между прочим множество вещей, связанных с гуем).
	/// </summary>
	public sealed class DataSourceCheckHelper: ILicenseCheckerWithSize
	{
		private static readonly string[] s_blackList = null;

		public DataSourceCheckHelper(Func<string> loginCallback, int hash, double coefficient, bool isLimit) :
			this (loginCallback, hash, coefficient, "LOT", isLimit)
		{
		}

		public DataSourceCheckHelper(Func<string> loginCallback, int hash, double coefficient, string currency = "RUB", bool isLimit = false)
		{
			m_hash = hash;
			m_coefficient = coefficient;
			m_isLimit = isLimit;
			ExpiredDate = m_defaultExpiredDate;
			m_loginCallback = loginCallback;
			LimitCurrency = currency;
		}
        #region ILicenseChecker Members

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
			int realHash = m_hash;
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
			int r = (b[8] ^ k1) & 0xFF | ((b[9] ^ k1 >> 8) & 0xFF) << 8 | ((b[10] ^ k1 >> 16) & 0xFF) << 16 | ((b[11] ^ k1 >> 24) & 0xFF) << 24;
			int w = (b[12] ^ k1) & 0xFF | ((b[13] ^ k1 >> 8) & 0xFF) << 8 | ((b[14] ^ k1 >> 16) & 0xFF) << 16 | ((b[15] ^ k1 >> 24) & 0xFF) << 24;
			var w1 = (ushort)(w & 0xFFFF);
			if (q != r) return false;

			int day = q & 0x1F;
			int month = q >> 5 & 0xF;
			int year = (q >> 9 & 0xF) + 2010;
			NameHash = q >> 16 & 0xFFFF;
			ExpiredDate = new DateTime(year, month, day);
			MaxSize = w1 / m_coefficient;
			return true;
		}

		public bool IsLoginEqual(string login)
		{
			if (string.IsNullOrEmpty(login))
				return false;
			var hash = AppUtils.GetHashCode(login);
			var strHash = (hash & 0xFFFF ^ (hash >> 16) & 0xFFFF);
			return NameHash == strHash;
		}

        public DateTime ExpiredDate { get; private set; }
        public int NameHash { get; private set; }
        public int Hash => m_hash;
        public double MaxSize { get; private set; }
        public string LimitCurrency { get; }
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
				if (string.IsNullOrEmpty (login))
				{
					result = LicenseState.NoLogin;
				}
				else if (IsLoginEqual(login))
				{
					TimeSpan diff = DateTime.Now.Subtract(ExpiredDate);

					result =
						DateTime.Today <= ExpiredDate
							? m_isLimit ? LicenseState.InvalidLimitations : LicenseState.InvalidLicense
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
		private readonly int m_hash;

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

		private readonly double m_coefficient;

		private readonly bool m_isLimit;
	}
}
