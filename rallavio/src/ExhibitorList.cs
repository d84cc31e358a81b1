/*
 * Turns this swipe list into a grouped exhibitor list and returns it. Group headers show each Key,
 * and each row is an ExhibitorCell tied to the given event. The swipe layer offers a favorite
 * toggle.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using rallavio.Views.Components;
using System.Collections.ObjectModel;
using System.Net;

namespace rallavio
{
    public class ExhibitorList : SwipeContextMenuListView
    {
        public ListView getEventExhibitorListView(ObservableCollection<Grouping<string, Exhibitor>> entries, Event _event)
        {
            this.SeparatorVisibility = SeparatorVisibility.None;
            // Parsed once and shared by every header and row that the templates create.
            Color primaryColor = ViewUtil.parseColor(_event.settings.primary_color);

            this.BackgroundColor = Colors.White;
            this.ItemsSource = entries;
            this.IsGroupingEnabled = true;
            this.GroupDisplayBinding = new Binding("Key");
            this.GroupHeaderTemplate = new DataTemplate(() => { return new ExhibitorHeaderCell(primaryColor); });
            this.HasUnevenRows = true;

            // Sets the public Event field on each new cell.
            this.UpperContent = new DataTemplate(() => { return new ExhibitorCell(primaryColor) { Event = _event }; });

            this.LowerContent = new DataTemplate(() =>
            {
                // Toggles the favorite on the server: an item already marked as a favorite is
                // removed, and any other item is added.
                return SwipeContextMenu.GetFavoriteContextMenu(async (source, args) =>
                {
                    OpenContextMenu(source as Element);

                    var sponsor = args.Parameter as PromotionalItem;
                    var apiService = AppSessionUtil.getEvnezaService();
                    try
                    {
                        if (sponsor.Is_Favorite)
                        {
                            await apiService.DeleteFavoriteSponsorAsync(sponsor);
                        }
                        else
                        {
                            await apiService.FavoriteSponsorAsync(sponsor);
                        }
                    }
                    catch (WebException) { }
                    catch (Exception ex)
                    {
                        // Network failures are dropped silently. Any other exception is reported
                        // with the class name under "where".
                        var extraKeys = new System.Collections.Generic.Dictionary<string, string>
                        {
                            {"where", GetType().Name}
                        };
                        App.ErrorTracker.LogException(ex, true, extraKeys);
                    }
                }, nameof(Exhibitor.Is_Favorite));
            });

            // Returns itself so callers can use the configured list directly.
            return this;
        }
    }
}
