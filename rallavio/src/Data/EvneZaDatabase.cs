/*
 * Owns two process-wide SQLite connections to one file in the app data folder, each opened on
 * first use, and one semaphore that serializes writes. Services such as SessionUserService derive
 * from EvneZaDatabase to reach these protected members. They write through the extension methods
 * below, which take the semaphore, and read through the read-only connection without it.
 * InitializeAsync turns on write-ahead logging and creates the listed tables; EmptyDatabaseAsync
 * clears all of them except the user table.
 */
using rallavio.data.model;
using rallavio.Data.Model;
using SQLite;

namespace rallavio;

/// <summary>
/// The app's local SQLite store, shared by every service: one connection for writes, taken one
/// at a time through dbLock, and a read-only one for queries.
/// </summary>
public class EvneZaDatabase
{
    /// <summary>
    /// Built on each access from the platform's app data folder; both connections open this same
    /// file.
    /// </summary>
    public static string DatabasePath => Path.Combine(FileSystem.AppDataDirectory, "evneza.db3");

    static SQLiteAsyncConnection _database;
    static SQLiteAsyncConnection _readOnlyDatabase;
    /// <summary>
    /// A single slot, and static, so across every service instance at most one locked write runs at
    /// a time.
    /// </summary>
    static readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Kept for the life of the process once opened; FullMutex puts the native connection in
    /// serialized mode, so it also serializes its own calls.
    /// </summary>
    protected SQLiteAsyncConnection database => _database ??= Open(SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
    /// <summary>
    /// Queries go through this connection without taking dbLock.
    /// </summary>
    protected SQLiteAsyncConnection readOnlyDatabase => _readOnlyDatabase ??= Open(SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache);
    protected SemaphoreSlim dbLock => _dbLock;

    static SQLiteAsyncConnection Open(SQLiteOpenFlags flags)
    {
        var connection = new SQLiteAsyncConnection(DatabasePath, flags);
        // Like Android's own SQLite, take "double-quoted" text as a string where no column has
        // that name, as the services' queries expect (SQLITE_DBCONFIG_DQS_DML).
        SQLitePCL.raw.sqlite3_db_config(connection.GetConnection().Handle, 1013, 1, out _);
        return connection;
    }

    /// <summary>
    /// Every table the services read and write. Emptying keeps only the signed-in user.
    /// </summary>
    static readonly Type[] Tables =
    {
        typeof(SessionUserModel), typeof(EventModel), typeof(Chat), typeof(ChatMessage), typeof(SegmentInfo), typeof(TipInfo),
        typeof(MeetingModel), typeof(AskedQuestionModel), typeof(ActionLogModel), typeof(EventParticipantModel),
        typeof(EventParticipantResultModel), typeof(EventScheduleModel), typeof(EventScheduleResultModel), typeof(ScheduleSpeakerModel),
        typeof(MeetingPointsResultModel), typeof(PromotionalItem), typeof(ExhibitorsData), typeof(News), typeof(FormModel),
        typeof(FormGroupModel), typeof(FormQuestionModel), typeof(FormQuestionOptionModel), typeof(FormAnswerModel), typeof(FormAnswerQuestionModel)
    };

    /// <summary>
    /// Holds the lock so that no locked write runs while the journal mode changes and the tables
    /// are created.
    /// </summary>
    public async Task InitializeAsync()
    {
        await dbLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await database.EnableWriteAheadLoggingAsync().ConfigureAwait(false);
            await database.CreateTablesAsync(CreateFlags.None, Tables).ConfigureAwait(false);
        }
        finally
        {
            dbLock.Release();
        }
    }

    /// <summary>
    /// A single transaction under the lock deletes the rows of every listed table except
    /// SessionUserModel. Each table name comes from sqlite-net's mapping for the type, not from the
    /// type name itself.
    /// </summary>
    public Task EmptyDatabaseAsync()
    {
        return database.RunInTransactionSaveAsync(dbLock, db =>
        {
            foreach (var table in Tables.Where(t => t != typeof(SessionUserModel)))
                db.Execute($"DELETE FROM [{db.GetMapping(table).TableName}]");
        });
    }
}

/// <summary>
/// The calls the services make on a connection: writes wait for the lock they are given; GetSaveAsync
/// gives null for a missing row where GetAsync would throw.
/// </summary>
public static class SQLiteAsyncConnectionExtensions
{
    /// <summary>
    /// Release sits in finally, so a write that throws still frees the semaphore; without it, every
    /// later write would wait forever.
    /// </summary>
    static async Task<T> Locked<T>(SemaphoreSlim lockObj, Func<Task<T>> action)
    {
        await lockObj.WaitAsync().ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            lockObj.Release();
        }
    }

    public static Task<int> ExecuteAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, string query, params object[] args) => Locked(lockObj, () => db.ExecuteAsync(query, args));

    public static Task<int> InsertAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, object obj) => Locked(lockObj, () => db.InsertAsync(obj));

    public static Task<int> InsertOrReplaceAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, object obj) => Locked(lockObj, () => db.InsertOrReplaceAsync(obj));

    /// <summary>
    /// All rows go in one transaction during one hold of the lock. The count adds up the rows each
    /// InsertOrReplace reports, and an exception rolls back the whole batch.
    /// </summary>
    public static Task<int> InsertOrReplaceAllAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, System.Collections.IEnumerable objects)
    {
        return Locked(lockObj, async () =>
        {
            int count = 0;
            await db.RunInTransactionAsync(c =>
            {
                foreach (var obj in objects)
                    count += c.InsertOrReplace(obj);
            }).ConfigureAwait(false);
            return count;
        });
    }

    public static Task<int> UpdateAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, object obj) => Locked(lockObj, () => db.UpdateAsync(obj));

    public static Task<int> DeleteAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, object obj) => Locked(lockObj, () => db.DeleteAsync(obj));

    public static Task<int> DeleteAllAsync<T>(this SQLiteAsyncConnection db, SemaphoreSlim lockObj) => Locked(lockObj, () => db.DeleteAllAsync<T>());

    /// <summary>
    /// Yields true once the transaction commits; a failure comes back as the task's exception, not
    /// as false.
    /// </summary>
    public static Task<bool> RunInTransactionSaveAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, Action<SQLiteConnection> action) => Locked(lockObj, async () => { await db.RunInTransactionAsync(action).ConfigureAwait(false); return true; });

    /// <summary>
    /// Does the same as RunInTransactionSaveAsync, so this action also runs inside a transaction.
    /// </summary>
    public static Task<bool> RunSaveAsync(this SQLiteAsyncConnection db, SemaphoreSlim lockObj, Action<SQLiteConnection> action) => db.RunInTransactionSaveAsync(lockObj, action);

    /// <summary>
    /// Reads take no lock; the caller decides whether to pass the read-only or the write
    /// connection.
    /// </summary>
    public static Task<List<T>> QuerySaveAsync<T>(this SQLiteAsyncConnection db, string query, params object[] args) where T : new() => db.QueryAsync<T>(query, args);

    public static Task<T> GetSaveAsync<T>(this SQLiteAsyncConnection db, object pk) where T : new() => db.FindAsync<T>(pk);
}
