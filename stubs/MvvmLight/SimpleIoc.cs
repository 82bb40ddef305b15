// Stands in for GalaSoft.MvvmLight.Ioc.SimpleIoc (MvvmLight 5.x): one instance per type and key, created on first
// request through a registered factory or the class's constructor, whose parameters are resolved from the container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GalaSoft.MvvmLight.Ioc
{
    /// <summary>
    /// MvvmLight's ISimpleIoc declares more members than these six, among them Unregister, Reset
    /// and ContainsCreated.
    /// </summary>
    public interface ISimpleIoc
    {
        bool IsRegistered<TClass>();

        void Register<TClass>() where TClass : class;

        void Register<TInterface, TClass>() where TInterface : class where TClass : class, TInterface;

        void Register<TClass>(Func<TClass> factory) where TClass : class;

        TService GetInstance<TService>();

        TService GetInstance<TService>(string key);
    }

    public class SimpleIoc : ISimpleIoc
    {
        private static readonly object InstanceLock = new object();
        private static ISimpleIoc _default;

        private readonly object _syncLock = new object();
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, Type> _classes = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, Dictionary<string, object>> _instances = new Dictionary<Type, Dictionary<string, object>>();

        public static ISimpleIoc Default
        {
            get
            {
                if (_default == null)
                {
                    lock (InstanceLock)
                    {
                        if (_default == null)
                        {
                            _default = new SimpleIoc();
                        }
                    }
                }
                return _default;
            }
        }

        public bool IsRegistered<TClass>()
        {
            lock (_syncLock)
            {
                return _factories.ContainsKey(typeof(TClass));
            }
        }

        public void Register<TClass>() where TClass : class
        {
            // This stub accepts an interface registered alone, and the first GetInstance for it
            // then fails in Construct because an interface has no constructor. MvvmLight's
            // SimpleIoc throws ArgumentException at registration instead.
            Register(typeof(TClass), typeof(TClass), () => Construct(typeof(TClass)));
        }

        public void Register<TInterface, TClass>() where TInterface : class where TClass : class, TInterface
        {
            Register(typeof(TInterface), typeof(TClass), () => Construct(typeof(TClass)));
        }

        public void Register<TClass>(Func<TClass> factory) where TClass : class
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            Register(typeof(TClass), null, () => factory());
        }

        public TService GetInstance<TService>()
        {
            return (TService)GetInstance(typeof(TService), null);
        }

        public TService GetInstance<TService>(string key)
        {
            return (TService)GetInstance(typeof(TService), key);
        }

        private void Register(Type serviceType, Type classType, Func<object> factory)
        {
            lock (_syncLock)
            {
                if (_factories.ContainsKey(serviceType))
                {
                    // Registering the same class again changes nothing; anything else would replace a registration.
                    if (classType != null && _classes.TryGetValue(serviceType, out var registered) && registered == classType)
                    {
                        return;
                    }
                    throw new InvalidOperationException("There is already a class registered for " + serviceType.FullName);
                }
                _factories.Add(serviceType, factory);
                if (classType != null)
                {
                    _classes.Add(serviceType, classType);
                }
            }
        }

        private object GetInstance(Type serviceType, string key)
        {
            Func<object> factory;
            lock (_syncLock)
            {
                if (!_instances.TryGetValue(serviceType, out var byKey))
                {
                    byKey = new Dictionary<string, object>();
                    _instances.Add(serviceType, byKey);
                }
                if (byKey.TryGetValue(key ?? string.Empty, out var existing))
                {
                    return existing;
                }
                if (!_factories.TryGetValue(serviceType, out factory))
                {
                    // For an unregistered type this stub throws InvalidOperationException, where
                    // MvvmLight throws ActivationException.
                    throw new InvalidOperationException("Type not found in cache: " + serviceType.FullName);
                }
            }

            // Created outside the lock: a constructor may ask the container for other instances.
            var instance = factory();
            lock (_syncLock)
            {
                var byKey = _instances[serviceType];
                if (byKey.TryGetValue(key ?? string.Empty, out var existing))
                {
                    return existing;
                }
                byKey.Add(key ?? string.Empty, instance);
            }
            return instance;
        }

        private object Construct(Type type)
        {
            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            // With several public constructors, this stub takes the parameterless one and ignores
            // PreferredConstructorAttribute. MvvmLight takes the constructor that carries that
            // attribute and throws when none does.
            var constructor = constructors.Length == 1
                ? constructors[0]
                : constructors.FirstOrDefault(c => c.GetParameters().Length == 0);
            if (constructor == null)
            {
                throw new InvalidOperationException("No suitable constructor found for " + type.FullName);
            }
            var parameters = constructor.GetParameters()
                .Select(p => GetInstance(p.ParameterType, null))
                .ToArray();
            return constructor.Invoke(parameters);
        }
    }
}
