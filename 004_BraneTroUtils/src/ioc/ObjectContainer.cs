/*
 * Dependency-injection container that keeps a list of registrations and builds objects on request.
 * Register maps a requested type either to a concrete type with a lifetime or to a ready instance.
 * Resolve and the service-provider methods find the first mapping for the requested type and pass
 * it to GetInstance. GetInstance builds the object under a lock on that registration. It uses the
 * public constructor with the most parameters and resolves each parameter recursively through the
 * same lookup. Singleton registrations keep the first object built; transient ones build a new
 * object on every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BraneTro.Utils.ioc {
    /// <summary>
    /// Реализация контейнера внедрения зависимостей (IoC-контейнер).
    /// </summary>
    public class ObjectContainer : IContainer, IServiceLocator, IServiceProvider {
        /// <summary>
        /// Kept in insertion order; registering the same type twice adds a second entry, but every
        /// lookup returns the earliest one.
        /// </summary>
        readonly IList<RegisteredObject> m_registeredObjects = new List<RegisteredObject>();

        /// <summary>
        /// Регистрация типа.
        /// </summary>
        /// <typeparam name="TTypeToResolve">Интерфейс или абстрактный класс.</typeparam>
        /// <typeparam name="TConcrete">Реализация интерфейса или наследник от абстрактного класса.</typeparam>
        public void Register<TTypeToResolve, TConcrete>() {
            // Without a lifetime argument the registration is Singleton, so after the first build
            // every resolve returns the same object.
            Register<TTypeToResolve, TConcrete>(LifeCycle.Singleton);
        }

        /// <summary>
        /// Регистрация типа.
        /// </summary>
        public void Register<TTypeToResolve, TConcrete>(LifeCycle lifeCycle) {
            m_registeredObjects.Add(new RegisteredObject(typeof(TTypeToResolve), typeof(TConcrete), lifeCycle));
        }

        /// <summary>
        /// Регистрация готового экземпляра.
        /// </summary>
        /// <typeparam name="TTypeToResolve">Интерфейс или абстрактный класс.</typeparam>
        /// <param name="instance">Реализация интерфейса или наследник от абстрактного класса.</param>
        public void Register<TTypeToResolve>(Object instance) {
            // The instance is stored as a Singleton with Instance already set, so GetInstance
            // never builds a new object for it; a null instance throws NullReferenceException in
            // RegisteredObject.
            m_registeredObjects.Add(new RegisteredObject(typeof(TTypeToResolve), instance));
        }

        /// <summary>
        /// Возвращает реализацию интерфейса или абстрактного класса.
        /// </summary>
        /// <typeparam name="TTypeToResolve">Интерфейс или абстрактный класс.</typeparam>
        public TTypeToResolve Resolve<TTypeToResolve>() {
            // needThrow is false, so for an unregistered reference type the result is null rather
            // than an exception.
            return (TTypeToResolve)ResolveObject(typeof(TTypeToResolve), false);
        }

        /// <summary>
        /// Возвращает реализацию интерфейса или абстрактного класса.
        /// </summary>
        /// <param name="typeToResolve">Интерфейс или абстрактный класс.</param>
        public Object Resolve(Type typeToResolve) {
            return ResolveObject(typeToResolve, false);
        }

        /// <summary>
        /// Возвращает реализацию интерфейса или абстрактного класса.
        /// </summary>
        /// <typeparam name="TTypeToResolve">Интерфейс или абстрактный класс.</typeparam>
        public TTypeToResolve Resolve<TTypeToResolve>(bool needThrow) {
            return (TTypeToResolve)ResolveObject(typeof(TTypeToResolve), needThrow);
        }

        /// <summary>
        /// Возвращает реализацию интерфейса или абстрактного класса.
        /// </summary>
        /// <param name="typeToResolve">Интерфейс или абстрактный класс.</param>
        public Object Resolve(Type typeToResolve, bool needThrow) {
            return ResolveObject(typeToResolve, needThrow);
        }

        private Object ResolveObject(Type typeToResolve, bool needThrow) {
            // Matching is by exact Type equality: a registration under a base class or another
            // interface of the same concrete type does not match. Among several entries for one
            // type, the first is used.
            RegisteredObject registeredObject = m_registeredObjects.FirstOrDefault(o => o.TypeToResolve == typeToResolve);

            // Only the top-level call chooses needThrow: constructor dependencies are always
            // resolved with true. So a missing dependency throws even when the outer resolve asked
            // for null.
            if (registeredObject == null) {
                if (needThrow)
                    throw new TypeNotRegisteredException(String.Format("The type {0} has not been registered", typeToResolve.Name));
                else return null;
            }

            return GetInstance(registeredObject);
        }

        /// <summary>
        /// Создает объект типа <see cref="RegisteredObject.ConcreteType"/>, если он еще не был создан.
        /// Создание выполняется потокобезопасно.
        /// </summary>
        private Object GetInstance(RegisteredObject registeredObject) {
            // Блокируем критической секцией для того, чтобы не возникла ситуация создания объекта несколько раз.
            lock (registeredObject) {
                // A singleton is built only while Instance is still null; a transient is rebuilt
                // on every call and its new object overwrites Instance. That is why the return
                // below stays inside the lock: another thread cannot replace Instance between
                // creation and return.
                if (registeredObject.Instance == null || registeredObject.LifeCycle == LifeCycle.Transient) {
                    // The iterator is lazy; ToArray below forces every dependency to be resolved
                    // now, while this lock is held and before the constructor runs. Each
                    // dependency takes the lock of its own registration.
                    IEnumerable<Object> resolvedConstructorParameters = ResolveConstructorParameters(registeredObject);
                    registeredObject.CreateInstance(resolvedConstructorParameters.ToArray());
                }
                return registeredObject.Instance;
            }
        }

        /// <summary>
        /// Разрешение зависимостей.
        /// </summary>
        /// <returns>
        /// Список зависимостей, которые передаются в конструктор, если они требуются.
        /// </returns>
        private IEnumerable<Object> ResolveConstructorParameters(RegisteredObject registeredObject) {
            // Picks the public constructor with the most parameters; among equal counts,
            // OrderByDescending keeps the order GetConstructors listed them in. Example: with
            // Foo() and Foo(IBar, IBaz), Foo(IBar, IBaz) is chosen, and IBar then IBaz are
            // resolved.
            ConstructorInfo constructorInfo = registeredObject.ConcreteType.GetConstructors()
                .OrderByDescending(ci => ci.GetParameters().Length)
                .FirstOrDefault();
            // A registered type with no public constructor throws TypeNotRegisteredException here.
            // Because this method is an iterator, the throw happens when ToArray enumerates it,
            // not when the method is called.
            if (constructorInfo == null)
                throw new TypeNotRegisteredException(
                    String.Format("Cannot find constructor for the type {0}", registeredObject.ConcreteType.Name));

            foreach (ParameterInfo parameter in constructorInfo.GetParameters()) {
                yield return ResolveObject(parameter.ParameterType, true);
            }
        }

        #region used for WCF.NET as ServiceProvider
        public Object GetInstance(Type serviceType) {
            return ResolveObject(serviceType, false);
        }

        /// <summary>
        /// The class constraint keeps the null returned for an unregistered type a valid TService.
        /// </summary>
        public TService GetInstance<TService>() where TService : class {
            return Resolve<TService>(false);
        }

        /// <summary>
        /// Like GetInstance(Type), returns null for an unregistered type, as the IServiceProvider
        /// contract requires.
        /// </summary>
        public Object GetService(Type serviceType) {
            return ResolveObject(serviceType, false);
        }
        #endregion
    }
}
