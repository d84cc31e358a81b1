using System.Collections.Generic;

namespace rallavio.Services
{
    /// <summary>
    /// Used to schedule reliable notification jobs,
    /// so that it is deliverd even after the database is cleared.
    /// </summary>
    public interface INotificationJobSchedular
    {
        /// <summary>
        /// returns true if the alarm is scheduled.
        /// </summary>
        public bool Schedule(NotificationJob job);

        /// <summary>
        /// PendingJobs has no setter.
        /// </summary>
        public List<NotificationJob> PendingJobs { get;  }

        public void CancelAll();

        /// <summary>
        /// CancelJob takes the job itself, so callers need a NotificationJob instance.
        /// </summary>
        public void CancelJob(NotificationJob job);
    }
}
