/*
 * Tracks a form's state as pending, unsubmitted or submitted; an unset value defaults to pending,
 * which is zero.
 */
using Newtonsoft.Json;

namespace rallavio.data.model
{
    public enum FormStatus
    {
        pending, unsubmitted, submitted
    }
}
