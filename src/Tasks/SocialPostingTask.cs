/*
 * Scheduled task whose Run passes its cancellation token to ISocialPostingService.RunAsync, which
 * does all the posting work.
 */
using QUALARA.EasyCreator.Services.Social;
using Smartstore.Scheduling;

namespace QUALARA.EasyCreator.Tasks
{
    /// <summary>
    /// Scheduled task that runs the social posting service.
    /// </summary>
    public class SocialPostingTask : ITask
    {
        private readonly ISocialPostingService _postingService;

        public SocialPostingTask(ISocialPostingService postingService)
        {
            _postingService = postingService;
        }

        public async Task Run(TaskExecutionContext ctx, CancellationToken cancelToken = default)
        {
            // The token is passed on so the scheduler can stop a posting run midway.
            await _postingService.RunAsync(cancelToken);
        }
    }
}
