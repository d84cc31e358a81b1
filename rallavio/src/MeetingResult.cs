/*
 * Adds a separate organized meeting list to the generic meeting result.
 */
using System.Collections.Generic;

namespace rallavio
{
    public class MeetingResult : ResultResponse<Meeting>
    {
        public List<Meeting> organized { get; set; }

        public MeetingResult()
        {
        }
    }
}
