// Stand-in for DevExpress MVVM (outside code that no registry serves): extension methods for POCO view models.
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DevExpress.Mvvm.POCO
{
    public static class POCOViewModelExtensions
    {
        /// <summary>
        /// Raises PropertyChanged("P") for <c>vm => vm.P</c> on a ViewModelBase or on a subclass made by
        /// ViewModelSource. On any other object it does nothing, as nothing can listen there.
        /// </summary>
        public static void RaisePropertyChanged<T, TProperty>(this T viewModel, Expression<Func<T, TProperty>> propertyExpression)
        {
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));
            var name = ExpressionHelper.GetMemberName(propertyExpression);
            if (viewModel is ViewModelBase viewModelBase)
            {
                viewModelBase.RaisePropertyChanged(name);
                return;
            }
            var raise = ViewModelSource.GetGeneratedRaiseMethod(viewModel.GetType());
            if (raise == null)
                return;
            try
            {
                raise.Invoke(viewModel, new object[] { name });
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }

        /// <summary>The service of the view model's container (see IServiceContainer.GetService).</summary>
        public static TService GetService<TService>(this object viewModel) where TService : class
        {
            if (!(viewModel is ISupportServices supportServices))
                throw new InvalidOperationException("The view model has no services: it does not implement ISupportServices.");
            return supportServices.ServiceContainer.GetService<TService>();
        }
    }
}
