using System;

namespace BraneTro.DataSource
{
	/// <summary>
	/// Типы привязки к ключу.
	/// </summary>
	[Flags]
	public enum KeyBindingType
	{
		/// <summary>
		/// Не использует лицензирование.
		/// </summary>
		NoLicense = 1,
		/// <summary>
		/// Привязка к имени пользователя.
		/// </summary>
		UserName = 2,
		/// <summary>
		/// Привязка к месту установки системы.
		/// </summary>
		LocalPath = 4,
		/// <summary>
		/// Привязка к физическому или сетевому диску.
		/// </summary>
		DriveSerial = 8,
		/// <summary>
		/// Привязка к Id терминала.
		/// </summary>
		HostId = 16,
		/// <summary>
		/// Привязка к NBBO.
		/// </summary>
		NBBO = 32,

		/// <summary>
		/// Привязка по логину и паролю к серверу.
		/// </summary>
		Guild = 256 + NoLicense,

		/// <summary>
		/// Привязка к провайдеру данных.
		/// </summary>
		BindToProvider = 64,
		BindToUser = UserName,
	}

	/// <summary>
	/// Состояние лицензии.
	/// </summary>
	[Flags]
	public enum LicenseState
	{
		/// <summary>
		/// Ожидает ввода ключа.
		/// </summary>
		WaitKey = 1,
		/// <summary>
		/// Установлен тестовый режим.
		/// </summary>
		Test = 2,
		/// <summary>
		/// Активирован.
		/// </summary>
		Licensed = 4,
		/// <summary>
		/// Срок действия истек.
		/// </summary>
		Expired = 8,
		/// <summary>
		/// Ошибка подключения к серверу при лицензировании Guild.
		/// </summary>
		ServerConnectionError = 16,
		/// <summary>
		/// Ошибка соединения оборудования при лицензировании по железу.
		/// </summary>
		HardwareError = 32,
		/// <summary>
		/// Для источника отсутступает лицензирование.
		/// </summary>
		NoLicense = 64,
		/// <summary>
		/// Введен некорректный ключ.
		/// </summary>
		WrongKey = 128,
		/// <summary>
		/// Активатор не установлен.
		/// </summary>
		NoActivator = 256,
		Valid = Licensed,
		NoKey = WaitKey,
		InvalidLicense = WrongKey,
		InvalidUser = InvalidLogin,
		NoLogin = 512,
		InvalidLimitations = 1024,
		ExpiredLicense = 2048,
		OneDayMore = 4096,
		InvalidDate = 8192,
		InvalidLogin = 16384,
		Idle = 32768,
		Undefined = 65536,
		Intruder = 131072,
		LoggedOut = 262144,
	}

	/// <summary>
	/// Делегат обраотчика событий ILicensedDataSource.
	/// </summary>
	public delegate void LicensedDataChangedHandler(ILicensedDataSource sender);

	/// <summary>
	/// Интерфейс для наборов данных и функционала с лицензионной кивасной "таблеткой".
	/// </summary>
	public interface ILicensedDataSource
	{
		/// <summary>
		/// Состояние лицензии..
		/// </summary>
		LicenseState LicenseState { get; }

		/// <summary>
		/// Дата окончания срока действия лицензии.
		/// </summary>
		DateTime ExpiredDate { get; }

		/// <summary>
		/// Ключ. (с сохранением)
		/// </summary>
		string Key { get; set; }

		/// <summary>
		/// Тип привязки к ключу.
		/// </summary>
		KeyBindingType KeyBindingType { get; }

		/// <summary>
		/// Вызывает проверку ключа.
		/// </summary>
		/// <param name="key">Используемый ключ.</param>
		/// <returns>Состояние лицензии</returns>
		LicenseState CheckKey(string key);

		/// <summary>
		/// Событие изменения в лицензии.
		/// </summary>
		event LicensedDataChangedHandler LicensedDataChanged;
	}
}
