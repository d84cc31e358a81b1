/*
 * Shows a list of EventParticipant items, one ContactCell per row, with uneven row heights so each
 * row can be as tall as its visible labels need.
 */
using System.Collections.Generic;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using rallavio.Util;

namespace rallavio
{
    /*
     * ContactList
     */
    public class ContactsList : ListView
    {
        #region Constructor
        public ContactsList (List<EventParticipant> userList, Color primaryColor)
        {
            //Bind list to data
            ItemsSource = userList;
            // Needed because cells hide empty labels, so row heights differ.
            HasUnevenRows = true;
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;
            // Separators match the page background, so they blend into it.
            SeparatorColor = Configuration.PAGE_BACKGROUND_COLOR;

            ItemTemplate = new DataTemplate(() => new ContactCell(primaryColor));
        }
        #endregion
    }
}
