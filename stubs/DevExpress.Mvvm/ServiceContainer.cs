// Stand-in for DevExpress MVVM (outside code that no registry serves): the service container of a view model.
using System.Collections.Generic;
using System.Linq;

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

    /// <summary>Services in registration order, each under its key or none.</summary>
    public class ServiceContainer : IServiceContainer
    {
        private readonly List<KeyValuePair<string, object>> _services = new List<KeyValuePair<string, object>>();

        public void RegisterService(object service)
        {
            RegisterService(null, service);
        }

        public void RegisterService(string key, object service)
        {
            _services.Add(new KeyValuePair<string, object>(key, service));
        }

        /// <summary>The last service registered without a key that is a T, else null.</summary>
        public T GetService<T>() where T : class
        {
            return _services.LastOrDefault(entry => entry.Key == null && entry.Value is T).Value as T;
        }

        /// <summary>The service last registered under the key if it is a T, else null.</summary>
        public T GetService<T>(string key) where T : class
        {
            return _services.LastOrDefault(entry => entry.Key == key).Value as T;
        }
    }
}
