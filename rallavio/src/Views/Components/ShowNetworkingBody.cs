/*
 * Five-way choice of which networking body to show. MainView is the zero value, so an unset field
 * selects it.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Internals;
using Mopups.Pages;
using Mopups.Services;
using rallavio.Views.Components;

using Newtonsoft.Json;
using ZXing.Net.Maui.Controls;

namespace rallavio.Views.Components
{
    public enum ShowNetworkingBody
    {
        MainView,
        Quests,
        Speeddate,
        Filter,
        Favorite
    };

}
