// Stand-in for the host platform (Smartstore): runs one scheduled task now (the "run now" of the task list).
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Smartstore.Scheduling
{
    public interface ITaskExecutor
    {
        /// <summary>Runs the task in a new DI scope and stores LastStartUtc, LastEndUtc, LastError (and NextRunUtc).</summary>
        Task<TaskDescriptor> RunAsync(int taskId, CancellationToken cancelToken = default);
    }

    public class TaskExecutor : ITaskExecutor
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<TaskExecutor> _logger;

        public TaskExecutor(IServiceScopeFactory scopeFactory, ILogger<TaskExecutor> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        public async Task<TaskDescriptor> RunAsync(int taskId, CancellationToken cancelToken = default)
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var store = scope.ServiceProvider.GetRequiredService<ITaskStore>();
            var task = await store.GetTaskByIdAsync(taskId);
            if (task == null)
                return null;

            task.LastStartUtc = DateTime.UtcNow;
            task.LastEndUtc = null;
            task.LastError = null;
            await store.UpdateTaskAsync(task);

            try
            {
                var type = ResolveType(task.Type)
                    ?? throw new InvalidOperationException($"Task type '{task.Type}' cannot be found.");
                if (!typeof(ITask).IsAssignableFrom(type))
                    throw new InvalidOperationException($"Type '{task.Type}' does not implement ITask.");

                // A fresh scope for the job itself, so it gets its own database context.
                await using var jobScope = _scopeFactory.CreateAsyncScope();
                var job = (ITask)(jobScope.ServiceProvider.GetService(type) ?? ActivatorUtilities.CreateInstance(jobScope.ServiceProvider, type));
                await job.Run(new TaskExecutionContext(task, jobScope.ServiceProvider), cancelToken);

                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Task {Task} failed.", task.Name);
                task.LastError = ex.ToAllMessages().Truncate(995, "...");
                if (task.StopOnError)
                    task.Enabled = false;
            }
            finally
            {
                task.LastEndUtc = DateTime.UtcNow;
                task.NextRunUtc = task.Enabled ? task.GetNextSchedule(DateTime.UtcNow) : null;
                await store.UpdateTaskAsync(task);
            }

            return task;
        }

        /// <summary>Type.GetType, then a search of the loaded assemblies (by "Namespace.Type, Assembly" or full name).</summary>
        public static Type ResolveType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return null;

            var type = Type.GetType(typeName, throwOnError: false);
            if (type != null)
                return type;

            var parts = typeName.Split(',', 2, StringSplitOptions.TrimEntries);
            var fullName = parts[0];
            var asmName = parts.Length > 1 ? parts[1].Split(',')[0].Trim() : null;

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asmName != null && !string.Equals(asm.GetName().Name, asmName, StringComparison.OrdinalIgnoreCase))
                    continue;
                type = asm.GetType(fullName, throwOnError: false);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
