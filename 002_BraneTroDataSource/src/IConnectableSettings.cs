/*
 * Read-only connection credentials, plus flags for prompting for and saving the password.
 */
namespace BraneTro.DataSource
{
	public interface IConnectableSettings
	{
		string Login { get; }
		string Password { get; }
		bool AskLoginPassword { get; }
		bool SavePassword { get; }
	}
}
