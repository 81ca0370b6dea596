/*
 * Declares a service container contract and the lifetimes a registration may request.
 */
using System;

namespace BraneTro.Utils.ioc
{
	public interface IContainer
	{
		void Register<TTypeToResolve, TConcrete>();
		/// <summary>
		/// Registers a ready-made object for TTypeToResolve.
		/// </summary>
		void Register<TTypeToResolve>(object instance);
		void Register<TTypeToResolve, TConcrete>(LifeCycle lifeCycle);

		TTypeToResolve Resolve<TTypeToResolve>();
		object Resolve(Type typeToResolve);
	}

	public enum LifeCycle
	{
		Singleton,
		Transient
	}
}
