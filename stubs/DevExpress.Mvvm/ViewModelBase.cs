// Stand-in for DevExpress MVVM (outside code that no registry serves): the base view model with change notification and services.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace DevExpress.Mvvm
{
    public class ViewModelBase : INotifyPropertyChanged, ISupportServices
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public IServiceContainer ServiceContainer { get; } = new ServiceContainer();

        /// <summary>Raises PropertyChanged with the name of the property in <c>() => Property</c>.</summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> expression)
        {
            RaisePropertyChanged(((MemberExpression)expression.Body).Member.Name);
        }

        /// <summary>The generated POCO subclasses call it from their setters.</summary>
        protected internal void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected T GetService<T>() where T : class
        {
            return ServiceContainer.GetService<T>();
        }
    }
}
