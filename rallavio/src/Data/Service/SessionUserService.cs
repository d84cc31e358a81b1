using rallavio.data.model;

namespace rallavio;

/// <summary>
/// The signed-in user's stored profile, one row per public key.
/// </summary>
public class SessionUserService : EvneZaDatabase
{
    private static SessionUserService _instance;
    public static SessionUserService Instance => _instance ??= new SessionUserService();

    protected SessionUserService() { }

    public Task<List<SessionUserModel>> GetUsers()
    {
        return readOnlyDatabase.QuerySaveAsync<SessionUserModel>("SELECT * FROM [SessionUserModel]");
    }

    public Task<int> SaveUser(SessionUserModel user)
    {
        return database.InsertOrReplaceAsync(dbLock, user);
    }

    public Task<int> Update(SessionUserModel user)
    {
        return database.UpdateAsync(dbLock, user);
    }

    public Task<int> DeleteSessionUser(string publicKey)
    {
        return database.ExecuteAsync(dbLock, "DELETE FROM [SessionUserModel] WHERE Public_key = ?", publicKey);
    }

    /// <summary>
    /// Hides or shows the user in the stored participant lists, as their profile setting says.
    /// </summary>
    public Task<int> UpdateVisibilityEvent(SessionUser user)
    {
        return database.ExecuteAsync(dbLock, "UPDATE [EventParticipantModel] SET hidden = ? WHERE userId = ?", !user.Pref_show_on_list, user.Id);
    }
}
