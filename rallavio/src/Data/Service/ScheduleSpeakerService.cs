/*
 * Gives schedule speaker data access through the shared database base class; its only operation
 * clears every ScheduleSpeakerModel row under dbLock.
 */
using rallavio.data.model;
using SQLite;
using System.Linq.Expressions;

namespace rallavio.data.service
{
    public class ScheduleSpeakerService : EvneZaDatabase
    {
        public ScheduleSpeakerService() : base()
        {
        }

        public async System.Threading.Tasks.Task EmptyTable()
        {
            await database.DeleteAllAsync<ScheduleSpeakerModel>(dbLock).ConfigureAwait(false); ;
        }
    }
}
