// Stand-in for DevExpress MVVM (outside code that no registry serves): the service container of a view model.
using System;
using System.Collections.Generic;

namespace DevExpress.Mvvm
{
    public interface ISupportServices
    {
        IServiceContainer ServiceContainer { get; }
    }

    public interface IServiceContainer
    {
        void RegisterService(object service);
        void RegisterService(string key, object service);
        T GetService<T>() where T : class;
        T GetService<T>(string key) where T : class;
    }

    /// <summary>
    /// Services kept in registration order. Registering a service under a key that is already
    /// used replaces the earlier one.
    /// </summary>
    public class ServiceContainer : IServiceContainer
    {
        private readonly List<KeyValuePair<string, object>> _services = new List<KeyValuePair<string, object>>();
        private readonly object _sync = new object();

        public void RegisterService(object service)
        {
            RegisterService(null, service);
        }

        public void RegisterService(string key, object service)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            lock (_sync)
            {
                if (!string.IsNullOrEmpty(key))
                    _services.RemoveAll(entry => entry.Key == key);
                _services.Add(new KeyValuePair<string, object>(string.IsNullOrEmpty(key) ? null : key, service));
            }
        }

        /// <summary>
        /// The last service registered without a key that is a T; failing that, the last keyed
        /// one that is a T; failing that, null.
        /// </summary>
        public T GetService<T>() where T : class
        {
            lock (_sync)
            {
                T keyed = null;
                for (var i = _services.Count - 1; i >= 0; i--)
                {
                    if (_services[i].Value is T service)
                    {
                        if (_services[i].Key == null)
                            return service;
                        if (keyed == null)
                            keyed = service;
                    }
                }
                return keyed;
            }
        }

        /// <summary>The service registered under the key if it is a T, else null. A null or empty key means no key.</summary>
        public T GetService<T>(string key) where T : class
        {
            if (string.IsNullOrEmpty(key))
                return GetService<T>();
            lock (_sync)
            {
                foreach (var entry in _services)
                {
                    if (entry.Key == key)
                        return entry.Value as T;
                }
                return null;
            }
        }
    }
}
