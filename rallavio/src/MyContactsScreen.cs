/*
 * Shows the current session's contacts as a pull-to-refresh list beside a narrow A–Z index column.
 * The constructor only lays out a navigation bar and a spinner. AfterPush fetches the connections,
 * and getPageContent then swaps the spinner for the list, an empty-state tip and the index, so
 * nothing else on the page works until that call succeeds. participantList, indexedTableItems and
 * stl1 are shared between that first build and RefreshListView. RefreshListView reloads the list
 * and recomputes the letter-to-row map whenever the user pulls down or taps the refresh button.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using rallavio.Util;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;



namespace rallavio
{
    public class MyContactsScreen : ZALRARELContentPage
    {
        private Layout navigationLayout;

        private ActivityIndicator indicator;

        private StackLayout contentStl;
        private Event root_community;
        private ContactsList ContactsListView;
        private StackLayout stl1;

        /// <summary>
        /// Maps each letter to the row of participantList that tapping it scrolls to;
        /// setIndexForList rebuilds it.
        /// </summary>
        Dictionary<char, int> indexedTableItems = new Dictionary<char, int>();
        /// <summary>
        /// Backing list for the contacts view; a refresh replaces it, so the index map must be
        /// rebuilt against the same list.
        /// </summary>
        List<EventParticipant> participantList = new List<EventParticipant>();

        /// <summary>
        /// Empty-state tip, visible only when there are no participants.
        /// </summary>
        private Layout _tipLayout;

        public MyContactsScreen()
        {
            initScreen();
        }

        private void initScreen()
        {
            indicator = new ActivityIndicator();
            indicator.HorizontalOptions = LayoutOptions.Center;
            indicator.VerticalOptions = LayoutOptions.Center;

            NavigationPage.SetHasNavigationBar(this, false);

            // Navigation bar titled with the localized contacts label; no event color is passed.
            navigationLayout = new NavigationUtil().Navigate(true, null, MessageUtil.getValue("label.my.contacts"));

            ViewUtil.ShowIndicator(indicator);


            Layout doubleLabelHeader = ViewUtil.getDoubleLabelHeader(MessageUtil.getValue("label.my.contacts"), "", Configuration.PRIMARY_APP_COLOR, Configuration.PRIMARY_APP_COLOR, 5);

            // Until AfterPush succeeds, the content area holds only the spinner.
            contentStl = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { indicator }
            };

            Content = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 5,
                Children = { navigationLayout, contentStl }
            };
        }

        public async override Task<bool> AfterPush()
        {
            EvnezaService app = AppSessionUtil.getEvnezaService();

            try
            {
                // The first load passes false, while RefreshListView passes true.
                var eventParticipant = await app.GetConnectionsAsync(false);

                // A root community id of zero or less leaves root_community null, and that value
                // is passed as is to ProfileScreen.
                if(eventParticipant.root_community_id > 0)
                {
                    root_community = RootModel.Root.Events.FirstOrDefault(x => x.id == eventParticipant.root_community_id);
                }

                // The list is built only on success; on failure the spinner stays and AfterPush
                // returns false.
                getPageContent(app, eventParticipant);
                return true;

            }
            catch (System.Net.WebException w)
            {
                _ = w;
                await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.networkerror"), MessageUtil.getValue("label.ok"));
            }
            catch (Exception ex)
            {
                await DisplayAlert(MessageUtil.getValue("label.error"), MessageUtil.getValue("message.unknownerror"), MessageUtil.getValue("label.ok"));

                Dictionary<string, string> extra = new Dictionary<string, string>{
                    { "where", GetType().Name}
                };

                App.ErrorTracker.LogException(ex, true, extra);
            }

            return false;
        }

        private async System.Threading.Tasks.Task RefreshListView()
        {
            try
            {
                // IsRefreshing is set through the main thread because this method also runs from
                // the refresh command.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    //access main thread UI elements
                    ContactsListView.IsRefreshing = true;
                });

                var eventParticipant = await AppSessionUtil.getEvnezaService().GetConnectionsAsync(true);
                // A new list replaces the old one so that the index map and ItemsSource refer to
                // the same rows.
                participantList = new List<EventParticipant>();
                if (eventParticipant.Result.Count > 0)
                {
                    participantList.AddRange(eventParticipant.Result);
                }
                setIndexForList(participantList);

                ContactsListView.ItemsSource = participantList;
                // stl1 is cleared and refilled with the tip and the same ContactsListView, and the
                // tip's visibility follows the new count.
                stl1.Children.Clear();

                _tipLayout.IsVisible = participantList.Count == 0;

                stl1.Children.Add(_tipLayout);
                stl1.Children.Add(ContactsListView);

                // On success the retry label and refresh button are hidden; both exception paths
                // show them so the user can try again.
                HideRefreshTab(false);
            }
            catch (System.Net.WebException)
            {
                HideRefreshTab(true);
            }
            catch (Exception ex)
            {
                HideRefreshTab(true);
                Dictionary<string, string> extra = new Dictionary<string, string>{
                    { "where", GetType().Name}
                };

                App.ErrorTracker.LogException(ex, true, extra);
            }
            finally
            {
                // The finally block clears the spinner on every path, failures included.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ContactsListView.IsRefreshing = false;
                });
            }
        }

        void HideRefreshTab(bool bHide)
        {
            // RetriveLabel and RefreshButton come from the base page and are always toggled
            // together.
            RetriveLabel.IsVisible = bHide;
            RefreshButton.IsVisible = bHide;
        }

        void getPageContent(EvnezaService s, EventParticipantResult eventParticipant)
        {
            ContactsListView = new ContactsList(participantList, Configuration.PRIMARY_APP_COLOR);
            ContactsListView.VerticalOptions = LayoutOptions.FillAndExpand;

            participantList.Clear();

            ContactsListView.IsPullToRefreshEnabled = true;
            // Pull-to-refresh and the RefreshButton handler below both end in RefreshListView.
            ContactsListView.RefreshCommand = new Command(async () =>
            {
                await RefreshListView();
            });


            //a-z searchList
            List<char> alphabetList = new List<char>();
            // alphabetList holds the 26 letters A–Z shown in the index column.
            for (char c = 'A'; c <= 'Z'; c++)
            {
                alphabetList.Add(c);
            }

            // A null Result leaves the list empty, which makes the tip visible.
            if (eventParticipant.Result != null)
            {
                participantList.AddRange(eventParticipant.Result);
            }

            ContactsListView.ItemsSource = participantList;


            ContactsListView.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem != null)
                {
                    // Clearing the selection lets the same row be tapped again; doing so raises
                    // ItemSelected with null, which the null check above ignores.
                    EventParticipant item = (EventParticipant)e.SelectedItem;
                    ((ListView)sender).SelectedItem = null;

                    DateTime latest = DateTime.MinValue;
                    int latestEvent = 0;
                    foreach (Event evt in item.events_connected)
                    {
                        if (evt.end > latest)
                        {
                            latestEvent = evt.id;
                            latest = evt.end;
                        }
                    }

                    // Opens the profile with the root community found in AfterPush, which may be
                    // null.
                    await App.PushAsync(new ProfileScreen(item, root_community, false), true);
                }
            };

            _tipLayout = ViewUtil.TipLayout(MessageUtil.getValue("contacts.empty"), Configuration.PRIMARY_APP_COLOR);
            // The tip is 60 high for the first two platform arguments and 90 for the third.
            _tipLayout.HeightRequest = PlatformHelper.OnPlatform(60, 60, 90);
            _tipLayout.IsVisible = participantList.Count == 0;

            stl1 = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                Orientation = StackOrientation.Vertical,

                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,

                Spacing = 0,
                Children = { _tipLayout, ContactsListView }
            };

            IndexsearchList index = new IndexsearchList();

            // The index column is a ListView whose items are the letters themselves.
            ListView listAlphabet = index.GetAlphabetListView(alphabetList);

            // Tapping a letter scrolls the contacts to that letter's position.
            setIndexForList(participantList);
            listAlphabet.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem is char letter)
                {
                    listAlphabet.SelectedItem = null;
                    // The lookup cannot miss, because setIndexForList adds every letter A–Z and
                    // the column offers only those letters; a value of -1 means the list is empty,
                    // so no scroll happens.
                    int row = indexedTableItems[letter];
                    if (row >= 0)
                    {
                        ContactsListView.ScrollTo(participantList[row], ScrollToPosition.Start, false);
                    }
                }
            };

            // A 15-unit-wide column placed to the right of the contacts.
            StackLayout stl2 = new StackLayout
            {
                Padding = new Thickness(3, 0, 0, 1),
                Spacing = 0,
                WidthRequest = 15,
                Children = { listAlphabet }
            };

            RefreshButton.Clicked += new EventHandler((sender, e) =>
            {
                ContactsListView.IsRefreshing = true;
                ContactsListView.RefreshCommand.Execute(null);
            });

            // Replaces the spinner with the retry label, the refresh button and the list beside
            // its index.
            contentStl.Children.Clear();
            contentStl.Children.Add(RetriveLabel);
            contentStl.Children.Add(RefreshButton);
            contentStl.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children = { stl1, stl2 }
            });

        }

        /// <summary>
        /// Example: last names Adams, Baker, Brown and Davis give A=0, B=1 and D=3, and the
        /// backward walk then gives E–Z=3 and C=3. A letter with no contacts therefore scrolls to
        /// the next letter that has some, or to the last row.
        /// </summary>
        void setIndexForList(List<EventParticipant> participationList)
        {
            indexedTableItems.Clear();
            int count = 0;

            foreach (EventParticipant item in participationList)
            {
                // The first participant with a given uppercase initial wins. Blank last names are
                // skipped but still advance count, so the stored values stay row positions.
                // Initials outside A–Z, such as digits, also get keys that the column never uses.
                if (!string.IsNullOrWhiteSpace(item.Last_name) && !indexedTableItems.ContainsKey(item.Last_name.ToUpper()[0]))
                {
                    indexedTableItems.Add(Convert.ToChar(item.Last_name.ToUpper()[0]), count);
                }
                count = count + 1;
            }

            // The walk runs from Z down to A, carrying the row of the nearest filled letter above;
            // it starts at the last row, or at -1 when the list is empty.
            count = participationList.Count() - 1;

            //for filling the sections which do not contain any values
            for (char alpha = 'Z'; alpha >= 'A'; alpha--)
            {
                if (indexedTableItems.ContainsKey(alpha))
                {
                    count = indexedTableItems[alpha];
                }
                else
                {
                    indexedTableItems.Add(alpha, count);
                }
            }
        }
    }
}
