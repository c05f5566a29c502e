// Stand-in for the host platform (Smartstore): scheduled tasks (ITask, TaskDescriptor entity, ITaskStore over the table).
using System.ComponentModel.DataAnnotations;
using Cronos;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Domain;

namespace Smartstore.Scheduling
{
    public interface ITask
    {
        Task Run(TaskExecutionContext ctx, CancellationToken cancelToken = default);
    }

    public class TaskExecutionContext
    {
        public TaskExecutionContext(TaskDescriptor task, IServiceProvider services, IDictionary<string, string> parameters = null)
        {
            ExecutingTask = task;
            Services = services;
            Parameters = parameters ?? new Dictionary<string, string>();
        }

        public TaskDescriptor ExecutingTask { get; }
        public IServiceProvider Services { get; }
        public IDictionary<string, string> Parameters { get; }

        /// <summary>
        /// In this stub, progress is only kept on this in-memory context, unlike Smartstore, where
        /// it is written to the task's stored execution record.
        /// </summary>
        public Task SetProgressAsync(int? progress, string message)
        {
            Progress = progress;
            ProgressMessage = message;
            return Task.CompletedTask;
        }

        public int? Progress { get; private set; }
        public string ProgressMessage { get; private set; }
    }

    public class TaskDescriptor : BaseEntity
    {
        [Required, StringLength(500)]
        public string Name { get; set; }

        [StringLength(1000)]
        public string CronExpression { get; set; }

        [Required, StringLength(800)]
        public string Type { get; set; }

        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public bool IsHidden { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
        public DateTime? NextRunUtc { get; set; }
        public string LastError { get; set; }

        /// <summary>Next occurrence of the cron expression after <paramref name="fromUtc"/>, or null.</summary>
        public DateTime? GetNextSchedule(DateTime fromUtc)
        {
            if (string.IsNullOrWhiteSpace(CronExpression))
                return null;
            try
            {
                return Cronos.CronExpression.Parse(CronExpression).GetNextOccurrence(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc));
            }
            catch (CronFormatException)
            {
                return null;
            }
        }
    }

    public interface ITaskStore
    {
        Task<TaskDescriptor> GetTaskByIdAsync(int id);
        Task<TaskDescriptor> GetTaskByTypeAsync(string type);
        Task<List<TaskDescriptor>> GetAllTasksAsync(bool includeDisabled = true);
        Task InsertTaskAsync(TaskDescriptor task);
        Task UpdateTaskAsync(TaskDescriptor task);
        Task DeleteTaskAsync(TaskDescriptor task);
    }

    public class DbTaskStore : ITaskStore
    {
        private readonly SmartDbContext _db;

        public DbTaskStore(SmartDbContext db)
        {
            _db = db;
        }

        public async Task<TaskDescriptor> GetTaskByIdAsync(int id)
            => await _db.TaskDescriptors.FindByIdAsync(id);

        public Task<TaskDescriptor> GetTaskByTypeAsync(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return Task.FromResult<TaskDescriptor>(null);
            return _db.TaskDescriptors.FirstOrDefaultAsync(x => x.Type == type);
        }

        public Task<List<TaskDescriptor>> GetAllTasksAsync(bool includeDisabled = true)
            => _db.TaskDescriptors.Where(x => includeDisabled || x.Enabled).OrderBy(x => x.Name).ToListAsync();

        public async Task InsertTaskAsync(TaskDescriptor task)
        {
            Guard.NotNull(task, nameof(task));
            if (task.Enabled)
                task.NextRunUtc = task.GetNextSchedule(DateTime.UtcNow);
            _db.TaskDescriptors.Add(task);
            await _db.SaveChangesAsync();
        }

        public async Task UpdateTaskAsync(TaskDescriptor task)
        {
            Guard.NotNull(task, nameof(task));
            if (_db.Entry(task).State == EntityState.Detached)
                _db.TaskDescriptors.Update(task);
            await _db.SaveChangesAsync();
        }

        public async Task DeleteTaskAsync(TaskDescriptor task)
        {
            Guard.NotNull(task, nameof(task));
            _db.TaskDescriptors.Remove(task);
            await _db.SaveChangesAsync();
        }
    }
}
