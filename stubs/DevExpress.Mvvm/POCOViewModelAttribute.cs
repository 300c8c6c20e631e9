// Stand-in for DevExpress MVVM (outside code that no registry serves): the marker attribute of POCO view models.
using System;

namespace DevExpress.Mvvm.DataAnnotations
{
    /// <summary>Marks a class made through ViewModelSource; it changes nothing by itself.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class POCOViewModelAttribute : Attribute
    {
    }
}
