// Stand-in for the CMS host's service locator, written from the add-on's calls: registrations come from
// [ServiceConfiguration] on the scanned assemblies plus the host's own services; types are built by constructor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;

namespace EPiServer.ServiceLocation
{
    /// <summary>
    /// This stub declares only Transient and Singleton, unlike EPiServer's ServiceInstanceScope,
    /// which also has scopes such as HttpContext and Hybrid.
    /// </summary>
    public enum ServiceInstanceScope { Transient, Singleton }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }
        public ServiceConfigurationAttribute(Type serviceType) { ServiceType = serviceType; }
        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; }
        public string FactoryMember { get; set; }
    }

    public delegate T ServiceAccessor<out T>();

    public class ActivationException : Exception
    {
        public ActivationException(string message, Exception inner = null) : base(message, inner) { }
    }

    public interface IServiceLocator : IServiceProvider
    {
        object GetInstance(Type serviceType);
        T GetInstance<T>();
        IEnumerable<object> GetAllInstances(Type serviceType);
        IEnumerable<T> GetAllInstances<T>();
        bool TryGetExistingInstance(Type serviceType, out object instance);
        bool TryGetExistingInstance<T>(out T instance);
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }
        public static void SetLocator(IServiceLocator locator) { Current = locator; }
    }

    public static class ServiceLocatorExtensions
    {
        /// <summary>
        /// Sets an instance's settable service properties. The add-on builds up only a service it finds unregistered,
        /// and every service it asks for is registered, so nothing here is set.
        /// </summary>
        public static T Buildup<T>(this IServiceLocator locator, T instance)
        {
            return instance;
        }
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    /// <summary>Handed to ConfigureContainer; the add-on's module configures nothing through it.</summary>
    public class ServiceConfigurationContext { }

    /// <summary>The host's container: registrations by service type, the last one wins for GetInstance.</summary>
    public class InMemoryServiceLocator : IServiceLocator
    {
        class Registration
        {
            public Type ImplementationType;
            public Func<InMemoryServiceLocator, object> Factory;
            public ServiceInstanceScope Scope;
            public object Instance;
            public bool Created;
        }

        readonly Dictionary<Type, List<Registration>> _registrations = new Dictionary<Type, List<Registration>>();
        readonly object _lock = new object();

        public InMemoryServiceLocator() { AddInstance(typeof(IServiceLocator), this); }

        public void Add(Type serviceType, Type implementationType, ServiceInstanceScope scope = ServiceInstanceScope.Transient)
        {
            AddRegistration(serviceType, new Registration { ImplementationType = implementationType, Scope = scope });
        }

        public void AddFactory(Type serviceType, Func<IServiceLocator, object> factory, ServiceInstanceScope scope = ServiceInstanceScope.Transient)
        {
            AddRegistration(serviceType, new Registration { Factory = l => factory(l), Scope = scope });
        }

        public void AddInstance(Type serviceType, object instance)
        {
            AddRegistration(serviceType, new Registration { Instance = instance, Created = true, Scope = ServiceInstanceScope.Singleton });
        }

        void AddRegistration(Type serviceType, Registration registration)
        {
            lock (_lock)
            {
                List<Registration> list;
                if (!_registrations.TryGetValue(serviceType, out list)) _registrations[serviceType] = list = new List<Registration>();
                list.Add(registration);
            }
        }

        public bool IsRegistered(Type serviceType)
        {
            lock (_lock) return _registrations.ContainsKey(serviceType);
        }

        /// <summary>Registers every class carrying [ServiceConfiguration] in the given assemblies.</summary>
        public void Scan(IEnumerable<Assembly> assemblies)
        {
            foreach (var type in assemblies.SelectMany(InitializationEngine.LoadableTypes).OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                if (!type.IsClass || type.IsAbstract) continue;
                foreach (ServiceConfigurationAttribute attribute in type.GetCustomAttributes(typeof(ServiceConfigurationAttribute), false))
                {
                    var serviceType = attribute.ServiceType ?? type;
                    if (string.IsNullOrEmpty(attribute.FactoryMember))
                    {
                        Add(serviceType, type, attribute.Lifecycle);
                        continue;
                    }
                    var method = type.GetMethod(attribute.FactoryMember, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (method == null) throw new ActivationException("Factory member " + attribute.FactoryMember + " not found on " + type.FullName);
                    AddRegistration(serviceType, new Registration { Scope = attribute.Lifecycle, Factory = l => l.InvokeFactory(method) });
                }
            }
        }

        object InvokeFactory(MethodInfo method)
        {
            return method.Invoke(null, method.GetParameters().Select(p => GetInstance(p.ParameterType)).ToArray());
        }

        public object GetService(Type serviceType) { return GetInstance(serviceType); }
        public T GetInstance<T>() { return (T)GetInstance(typeof(T)); }
        public IEnumerable<T> GetAllInstances<T>() { return GetAllInstances(typeof(T)).Cast<T>().ToList(); }

        public bool TryGetExistingInstance<T>(out T instance)
        {
            object found;
            var exists = TryGetExistingInstance(typeof(T), out found);
            instance = exists ? (T)found : default(T);
            return exists;
        }

        public object GetInstance(Type serviceType)
        {
            return Resolve(serviceType, new HashSet<Type>());
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            List<Registration> list;
            lock (_lock)
            {
                if (!_registrations.TryGetValue(serviceType, out list)) return Enumerable.Empty<object>();
                list = list.ToList();
            }
            return list.Select(r => Create(r, new HashSet<Type>())).ToList();
        }

        public bool TryGetExistingInstance(Type serviceType, out object instance)
        {
            instance = null;
            List<Registration> list;
            lock (_lock)
            {
                if (!_registrations.TryGetValue(serviceType, out list)) return false;
            }
            instance = Create(list.Last(), new HashSet<Type>());
            return instance != null;
        }

        object Resolve(Type serviceType, HashSet<Type> building)
        {
            List<Registration> list = null;
            lock (_lock) _registrations.TryGetValue(serviceType, out list);
            if (list != null) return Create(list.Last(), building);

            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(ServiceAccessor<>))
            {
                var target = Activator.CreateInstance(typeof(Accessor<>).MakeGenericType(serviceType.GetGenericArguments()[0]), this);
                return Delegate.CreateDelegate(serviceType, target, target.GetType().GetMethod("Get"));
            }
            if (IsConstructible(serviceType)) return Construct(serviceType, building);
            throw new ActivationException("No service registered for " + serviceType.FullName);
        }

        class Accessor<T>
        {
            readonly InMemoryServiceLocator _locator;
            public Accessor(InMemoryServiceLocator locator) { _locator = locator; }
            public T Get() { return (T)_locator.GetInstance(typeof(T)); }
        }

        object Create(Registration registration, HashSet<Type> building)
        {
            if (registration.Scope == ServiceInstanceScope.Singleton)
            {
                lock (registration)
                {
                    if (!registration.Created)
                    {
                        registration.Instance = Build(registration, building);
                        registration.Created = true;
                    }
                    return registration.Instance;
                }
            }
            return Build(registration, building);
        }

        object Build(Registration registration, HashSet<Type> building)
        {
            if (registration.Factory != null) return registration.Factory(this);
            return Construct(registration.ImplementationType, building);
        }

        static bool IsConstructible(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition && type != typeof(string)
                && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructors().Length > 0;
        }

        bool CanResolve(Type type, HashSet<Type> building)
        {
            if (building.Contains(type)) return false;
            if (IsRegistered(type)) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ServiceAccessor<>)) return true;
            if (!IsConstructible(type)) return false;
            building.Add(type);
            try { return type.GetConstructors().Any(c => c.GetParameters().All(p => CanResolve(p.ParameterType, building))); }
            finally { building.Remove(type); }
        }

        object Construct(Type type, HashSet<Type> building)
        {
            if (building.Contains(type)) throw new ActivationException("Circular dependency while building " + type.FullName);
            building.Add(type);
            try
            {
                var constructor = type.GetConstructors()
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p.ParameterType, building)));
                if (constructor == null) throw new ActivationException("No constructor of " + type.FullName + " can be satisfied");
                var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType, building)).ToArray();
                try { return constructor.Invoke(arguments); }
                catch (TargetInvocationException ex) { throw new ActivationException("Creating " + type.FullName + " failed: " + ex.InnerException.Message, ex.InnerException); }
            }
            finally { building.Remove(type); }
        }
    }
}
