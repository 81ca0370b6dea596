/*
 * Password change for the account identified by Login.
 */
namespace BraneTro.DataSource
{
	public interface IChangePasswordSupport
	{
		void ChangePassword(string oldPassword, string newPassword);
		string Login { get; }
	}
}
