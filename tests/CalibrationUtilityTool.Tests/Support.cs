// Test doubles for the program's WPF parts (dialogs, notifications, the main window), a
// single-threaded synchronization context that stands in for the UI thread, and a rig that joins
// the real view models to a Device on the device stand-in, as App does.
using System.Collections.Concurrent;
using Calibration.Configuration.CalibrationTree;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonResources.ViewModel;
using CalibrationUtilityTool.Models;
using CalibrationUtilityTool.ViewModels;
using CalibrationUtilityTool.ViewModels.CalibrationViewModels;
using DevExpress.Mvvm;
using DeviceSimulator;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalibrationUtilityTool.Tests
{
    public sealed class UiContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state) => d(state);

        /// <summary>Runs posted work on this thread until the condition holds.</summary>
        public void PumpUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("the view model did not get there");
                }
                if (queue.TryTake(out var item, 20))
                {
                    item.Item1(item.Item2);
                }
            }
        }
    }

    public class FakeCurrentDialog : ICurrentDialogService, ICurrentWindowService
    {
        public bool Closed { get; private set; }

        public void Close() => Closed = true;
    }

    /// <summary>
    /// Shows a dialog as the WPF service does: hands the view model its current dialog service,
    /// runs OnLoaded as the view does, lets the test click (Answer) and pumps until it closes.
    /// </summary>
    public class FakeDialogService : IDialogService
    {
        private readonly UiContext ui;

        public FakeDialogService(UiContext ui) => this.ui = ui;

        public List<object> Shown { get; } = new();

        public Action<object> Answer { get; set; }

        public UICommand ShowDialog(IEnumerable<UICommand> dialogCommands, string title, object viewModel)
        {
            Shown.Add(viewModel);
            var current = new FakeCurrentDialog();
            ((ISupportServices)viewModel).ServiceContainer.RegisterService(current);
            (viewModel.GetType().GetProperty("OnLoadedCommand")?.GetValue(viewModel) as System.Windows.Input.ICommand)?.Execute(null);
            Answer?.Invoke(viewModel);
            ui.PumpUntil(() => current.Closed);
            return null;
        }
    }

    public class FakeNotificationService : INotificationService, INotification
    {
        public List<NotificationViewModel> Shown { get; } = new();

        public INotification CreateCustomNotification(object viewModel)
        {
            Shown.Add((NotificationViewModel)viewModel);
            return this;
        }

        public Task ShowAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// The device stand-in on a free loopback port and a MainWindowViewModel made as App makes it,
    /// with test doubles for the WPF services.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        private readonly SynchronizationContext previous = SynchronizationContext.Current;

        public UiContext Ui { get; } = new();
        public ModbusDeviceSimulator Device { get; }
        public MainWindowViewModel Main { get; }
        public FakeCurrentDialog Window { get; } = new();
        public FakeNotificationService Notifications { get; } = new();
        public Dictionary<string, FakeDialogService> Dialogs { get; } = new();

        /// <summary>
        /// The device stand-in answers on pool threads while Device blocks pool threads on its
        /// socket calls (1 s time-outs); with the pool's start-up minimum of one thread per core,
        /// an answer could wait past the time-out.
        /// </summary>
        static Rig() => ThreadPool.SetMinThreads(8, 8);

        public Rig(bool deviceRunning = true)
        {
            Device = new ModbusDeviceSimulator(0);
            Device.Start();
            SynchronizationContext.SetSynchronizationContext(Ui);
            var port = Device.Port;
            if (!deviceRunning)
            {
                Device.Dispose();
            }
            var tree = CalibrationTree.Load(Path.Combine(AppContext.BaseDirectory, "CalibrationTree.xml"));
            var model = new MainModel { Device = new Device(tree, "127.0.0.1", port, 1, "Sample device", "SD-0001") };
            Main = MainWindowViewModel.Create(model);
            foreach (var key in new[] { "SignalErrorDialogService", "MeasuringProcessDialogService", "ApplyingCoefficientsDialogService", "RecalibrationDialogService" })
            {
                Dialogs[key] = new FakeDialogService(Ui);
                Main.ServiceContainer.RegisterService(key, Dialogs[key]);
            }
            Main.ServiceContainer.RegisterService(Notifications);
            Main.ServiceContainer.RegisterService(Window);
        }

        public CalibrationTree Tree => Main.Model.Device.CalibrationTree;

        public object Step => Main.CalibrationStepContentControl;

        public void PumpUntil(Func<bool> condition, int timeoutMs = 30000) => Ui.PumpUntil(condition, timeoutMs);

        /// <summary>Waits for the task while running its continuations, as the UI thread would.</summary>
        public void Await(Task task)
        {
            PumpUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        public T Await<T>(Task<T> task)
        {
            Await((Task)task);
            return task.Result;
        }

        public void Dispose()
        {
            Device.Dispose();
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
