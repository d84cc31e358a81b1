/*
 * Contract for a cancellable progress notification with settable title and text, a progress
 * collection, and an explicit update call.
 */
using System;

namespace rallavio.IClasses
{
    public interface IProgressNotification
    {
        string Title { get; set; }
        string Text { get; set; }
        #nullable enable
        /// <summary>
        /// Nullable, so check for subscribers before raising.
        /// </summary>
        event EventHandler? OnCancel;
        ProgressDictonary Progress { get;  }
        void UpdateNotification();
        void Cancel();
        #nullable disable
    }
}
