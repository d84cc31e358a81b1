/*
 * Settable data record for a notification job; Type defaults to 2 and Period to TimeSpan.Zero.
 */
using System;

namespace rallavio.Services
{
    public class NotificationJob
    {
        public int Id { get; set; }

        public int EventId { get; set; }

        public string Message { get; set; }

        public string Title { get; set; }

        public DateTime RunOn { get; set; }

        public int Type { get; set; } = 2;

        public TimeSpan Period { get; set; } = TimeSpan.Zero;
    }
}
