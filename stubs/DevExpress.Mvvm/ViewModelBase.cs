// Stand-in for DevExpress MVVM (outside code that no registry serves): the base view model with change notification and services.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace DevExpress.Mvvm
{
    /// <summary>
    /// Base view model: raises PropertyChanged and owns a service container, created on first use.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged, ISupportServices
    {
        private IServiceContainer _serviceContainer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Never null: a container is created the first time it is read.</summary>
        public IServiceContainer ServiceContainer
        {
            get
            {
                if (_serviceContainer == null)
                    _serviceContainer = new DevExpress.Mvvm.ServiceContainer();
                return _serviceContainer;
            }
        }

        /// <summary>Raises PropertyChanged with the name of the member in <c>() => Member</c>.</summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> expression)
        {
            RaisePropertyChanged(ExpressionHelper.GetMemberName(expression));
        }

        /// <summary>Raises PropertyChanged; the generated POCO subclasses call it from their setters.</summary>
        protected internal void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected T GetService<T>() where T : class
        {
            return ServiceContainer.GetService<T>();
        }
    }

    internal static class ExpressionHelper
    {
        /// <summary>Name of the member read by the body of the lambda (a Convert around it is allowed).</summary>
        public static string GetMemberName(LambdaExpression expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            var body = expression.Body;
            while (body is UnaryExpression unary &&
                   (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
                body = unary.Operand;
            if (body is MemberExpression member)
                return member.Member.Name;
            throw new ArgumentException("The expression must read a property, as in vm => vm.Property.", nameof(expression));
        }
    }
}
