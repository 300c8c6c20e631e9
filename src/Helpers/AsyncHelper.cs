namespace CalibrationUtilityTool.Helpers
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Хелпер для работы с асинхронностью
    /// </summary>
    public static class AsyncHelper
    {
        /// <summary>
        /// Фабрика задач
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

        /// <summary>
        /// Выполняет асинхронную задачу
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"> Задача </param>
        /// <returns></returns>
        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            // Starting on the pool keeps the awaits inside func from posting back to a UI thread
            // that is blocked in GetResult, which would deadlock. Unwrap turns the
            // task-returning-task into a single task, and GetResult rethrows the original
            // exception rather than an AggregateException.
            return _taskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Выполняет асинхронную задачу
        /// </summary>
        /// <param name="func"> Задача </param>
        public static void RunSync(Func<Task> func)
        {
            _taskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }
    }
}
