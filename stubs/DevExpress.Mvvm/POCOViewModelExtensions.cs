// Stand-in for DevExpress MVVM (outside code that no registry serves): extension methods for POCO view models.
using System;
using System.Linq.Expressions;

namespace DevExpress.Mvvm.POCO
{
    public static class POCOViewModelExtensions
    {
        /// <summary>Raises PropertyChanged("P") for <c>vm => vm.P</c>.</summary>
        public static void RaisePropertyChanged<T, TProperty>(this T viewModel, Expression<Func<T, TProperty>> propertyExpression)
            where T : ViewModelBase
        {
            viewModel.RaisePropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
        }

        public static TService GetService<TService>(this ISupportServices viewModel) where TService : class
        {
            return viewModel.ServiceContainer.GetService<TService>();
        }
    }
}
