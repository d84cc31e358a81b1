/*
 * Plain profile record with no behavior of its own; the nullable preference flags can hold null as
 * well as true and false.
 */
namespace rallavio.data.model;

public class UserModel
{
    /// <summary>
    /// Virtual, so a derived type can override how the id is stored.
    /// </summary>
    public virtual int Id { get; set; }
    public string First_name { get; set; }
    public string Last_name { get; set; }
    public string Position { get; set; }
    public string Company { get; set; }
    public string Image_url { get; set; }
    public string Description { get; set; }
    public bool? Pref_available_for_chat { get; set; }
    public bool Auto_sync { get; set; }
    public bool Activated { get; set; }
    public bool? LinkedIn { get; set; }
    public string Linkedin_profile_url { get; set; }
    public bool Pref_show_on_list { get; set; }
    public string Error_msg { get; set; }
    public string Email { get; set; }
    public string Language_code { get; set; }
    public bool? Pref_receive_email_notifications { get; set; }
}
