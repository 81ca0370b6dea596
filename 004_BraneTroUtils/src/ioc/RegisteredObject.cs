/*
 * Holds one container registration: the requested type, the type to build, its lifetime and the
 * last object built. ObjectContainer reads and refills these under a lock on this object.
 */
using System;

namespace BraneTro.Utils.ioc {
    /// <summary>
    /// Объект, который зарегистрирован в контейнере.
    /// </summary>
    public class RegisteredObject {
        public RegisteredObject(Type typeToResolve, Type concreteType, LifeCycle lifeCycle) {
            TypeToResolve = typeToResolve;
            ConcreteType = concreteType;
            LifeCycle = lifeCycle;
        }

        public RegisteredObject(Type typeToResolve, Object instance) {
            TypeToResolve = typeToResolve;
            // The concrete type is the runtime type of instance, so a null instance throws
            // NullReferenceException here.
            ConcreteType = instance.GetType();
            Instance = instance;
            LifeCycle = LifeCycle.Singleton;
        }

        /// <summary>
        /// Интерфейс или абстрактный класс.
        /// </summary>
        public Type TypeToResolve { get; private set; }

        /// <summary>
        /// Реализация интерфейса или наследник от абстрактного класса.
        /// </summary>
        public Type ConcreteType { get; private set; }

        public Object Instance { get; private set; }

        public LifeCycle LifeCycle { get; private set; }

        public void CreateInstance(params Object[] args) {
            // Activator picks the ConcreteType constructor that fits args. ObjectContainer fills
            // args from the longest public constructor, and each call replaces Instance.
            Instance = Activator.CreateInstance(ConcreteType, args);
		}
	}
}
