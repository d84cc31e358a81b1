/*
 * A storable form of the logged-in user, filled by copying a SessionUser's profile and preference
 * fields and keyed by its public key.
 */
using SQLite;
using rallavio.data.model;

namespace rallavio.data.model
{
    public class SessionUserModel : UserModel
    {
        /// <summary>
        /// Public_key is the primary key, so each stored row is unique per key rather than per Id.
        /// </summary>
        [PrimaryKey]
        public string Public_key { get; set; }

        /// <summary>
        /// Field-by-field copy from the live session user. Properties added later must be added
        /// here too, or they are not saved.
        /// </summary>
        public SessionUserModel(SessionUser sessionUser)
        {
            Id = sessionUser.Id;
            First_name = sessionUser.First_name;
            Last_name = sessionUser.Last_name;
            Position = sessionUser.Position;
            Company = sessionUser.Company;
            Image_url = sessionUser.Image_url;
            Description = sessionUser.Description;
            Pref_available_for_chat = sessionUser.Pref_available_for_chat;
            Auto_sync = sessionUser.Auto_sync;
            Activated = sessionUser.Activated;
            LinkedIn = sessionUser.LinkedIn;
            Pref_show_on_list = sessionUser.Pref_show_on_list;
            Error_msg = sessionUser.Error_msg;
            Public_key = sessionUser.Public_key;
            Email = sessionUser.Email;
            Language_code = sessionUser.Language_code;
            Pref_receive_email_notifications = sessionUser.Pref_receive_email_notifications;
        }

        /// <summary>
        /// Needed by sqlite-net to create instances when loading rows.
        /// </summary>
        public SessionUserModel()
        {
        }
    }
}
