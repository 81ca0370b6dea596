/*
 * Minimal change-notification base: a setter calls OnPropertyChanged with no argument, and the
 * compiler supplies the calling property's name.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace BraneTro.Utils
{
	/// <summary>
	/// ModelBase for view model.
	/// </summary>
	public abstract class ModelBase : INotifyPropertyChanged
	{
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
