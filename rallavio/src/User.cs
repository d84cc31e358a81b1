/*
 * Models users at three levels: UserInfo for any profile, User with account flags added, and
 * SessionUser for the signed-in account with credentials and language. Only Image_url and
 * Is_favorite raise change notifications, through SetProperty. A SessionUser can be built from a
 * stored SessionUserModel or refreshed from a server User, and both paths copy only the fields
 * they name.
 */
using rallavio.data.model;
using rallavio.Util;

namespace rallavio;

public class UserInfo : BindableBase
{
    public int Id { get; set; }
    public string First_name { get; set; }
    public string Last_name { get; set; }
    /// <summary>
    /// The trim removes the joining space, so a missing last name gives just the first name, and
    /// two null names give an empty string.
    /// </summary>
    public string Fullname => (First_name + " " + Last_name).Trim();
    public string Position { get; set; }
    public string Company { get; set; }

    private string _image_url;
    public string Image_url { get => _image_url; set => SetProperty(ref _image_url, value); }
    public string Image_full_url { get; set; }
    public string Description { get; set; }
    public string HTMLDescription { get; set; }
    public bool? Pref_available_for_chat { get; set; }
    public string Linkedin_profile_url { get; set; }
    public DateTime? Last_login { get; set; }
    public bool Is_present { get; set; }

    private bool _is_favorite;
    public bool Is_favorite { get => _is_favorite; set => SetProperty(ref _is_favorite, value); }
    public bool Favorite_you { get; set; }
    public DateTime? Date_favorite_updated { get; set; }
    public string Status { get; set; }

    /// <summary>
    /// Returns a new object and leaves this one unchanged. Only the name and avatar are set, so Id
    /// is 0 and the other fields are empty.
    /// </summary>
    public UserInfo Anonimize() => new UserInfo { First_name = MessageUtil.getValue("label.Anonymous"), Image_url = "no_avatar.png" };
}

public class User : UserInfo
{
    public bool Pref_show_on_list { get; set; }
    public bool Auto_sync { get; set; }
    public bool Activated { get; set; }
    public bool? LinkedIn { get; set; }
    public string Error_msg { get; set; }
}

public class SessionUser : User
{
    public string Email { get; set; }
    public string Public_key { get; set; }
    public string Password { get; set; }
    public bool? Is_new { get; set; }
    public string Language_code { get; set; }
    public bool? Pref_receive_email_notifications { get; set; }
    public List<EventVisibility> hide_or_show_in_events { get; set; }
    /// <summary>
    /// False for an empty address and for the placeholder avatar that Anonimize also uses.
    /// </summary>
    public bool HasImage => !string.IsNullOrEmpty(Image_url) && !Image_url.EndsWith("no_avatar.png");

    public SessionUser() { }

    /// <summary>
    /// Copies the profile and account fields. Linkedin_profile_url, Image_full_url,
    /// HTMLDescription, Password, Is_new and hide_or_show_in_events are not set here.
    /// </summary>
    public SessionUser(SessionUserModel m)
    {
        Id = m.Id;
        First_name = m.First_name;
        Last_name = m.Last_name;
        Position = m.Position;
        Company = m.Company;
        Image_url = m.Image_url;
        Description = m.Description;
        Pref_available_for_chat = m.Pref_available_for_chat;
        Auto_sync = m.Auto_sync;
        Activated = m.Activated;
        LinkedIn = m.LinkedIn;
        Pref_show_on_list = m.Pref_show_on_list;
        Error_msg = m.Error_msg;
        Public_key = m.Public_key;
        Email = m.Email;
        Language_code = m.Language_code;
        Pref_receive_email_notifications = m.Pref_receive_email_notifications;
    }

    /// <summary>
    /// Overwrites only the public profile and the account flags, so Id, Email, Public_key,
    /// Language_code and the other session fields are kept. Image_url goes through SetProperty, so
    /// bound views update.
    /// </summary>
    public void UpdateWithUserInfo(User u)
    {
        First_name = u.First_name;
        Last_name = u.Last_name;
        Position = u.Position;
        Company = u.Company;
        Image_url = u.Image_url;
        Image_full_url = u.Image_full_url;
        Description = u.Description;
        Pref_available_for_chat = u.Pref_available_for_chat;
        Linkedin_profile_url = u.Linkedin_profile_url;
        Pref_show_on_list = u.Pref_show_on_list;
        Auto_sync = u.Auto_sync;
        Activated = u.Activated;
        LinkedIn = u.LinkedIn;
    }
}

public class EventVisibility
{
    public int event_id { get; set; }
    public int listing_status { get; set; }
}

public class EventParticipantArgs : EventArgs
{
    public EventParticipant Participant { get; set; }
}
