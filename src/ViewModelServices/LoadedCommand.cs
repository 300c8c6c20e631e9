/*
 * Attached property that runs a command once, when the element it is set on is first loaded.
 * Views use it to start the work of their view models:
 *   svc:LoadedCommand.Command="{Binding OnLoadedCommand}"
 */
using System.Windows;
using System.Windows.Input;

namespace CalibrationUtilityTool.ViewModelServices
{
    public static class LoadedCommand
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(LoadedCommand), new PropertyMetadata(null, OnCommandChanged));

        public static ICommand GetCommand(DependencyObject element)
        {
            return (ICommand)element.GetValue(CommandProperty);
        }

        public static void SetCommand(DependencyObject element, ICommand value)
        {
            element.SetValue(CommandProperty, value);
        }

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement element))
                return;
            // Subscribes when the binding first yields a command; later changes (a new data
            // context) do not run it again.
            if (e.OldValue == null && e.NewValue != null)
            {
                element.Loaded -= OnLoaded;
                element.Loaded += OnLoaded;
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var element = (FrameworkElement)sender;
            element.Loaded -= OnLoaded;
            var command = GetCommand(element);
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }
    }
}
