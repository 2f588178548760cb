/*
 * Two callbacks, each taking a SignalR progress object: one updates a job, one removes a completed
 * job.
 */
namespace Common {
    public interface IJobRunnerUpdate {
        void Update(SignalR signalR);
        void RemoveCompletedJob(SignalR signalR);
    }
}
