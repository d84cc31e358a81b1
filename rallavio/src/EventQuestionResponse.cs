/*
 * Question result response that also carries the ids of deleted questions.
 */
using System.Collections.Generic;

namespace rallavio
{
    public class EventQuestionResponse: ResultResponse<AskedQuestion>
    {
        public EventQuestionResponse()
        {
        }

        public List<int> deleted;
    }
}
