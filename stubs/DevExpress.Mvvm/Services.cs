// Stand-in for DevExpress MVVM (outside code that no registry serves): the service interfaces the view models ask for.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DevExpress.Mvvm
{
    public class UICommand
    {
    }

    public interface IDialogService
    {
        UICommand ShowDialog(IEnumerable<UICommand> dialogCommands, string title, object viewModel);
    }

    public interface ICurrentDialogService
    {
        void Close();
    }

    public interface ICurrentWindowService
    {
        void Close();
    }

    public interface INotificationService
    {
        INotification CreateCustomNotification(object viewModel);
    }

    public interface INotification
    {
        Task ShowAsync();
    }
}
