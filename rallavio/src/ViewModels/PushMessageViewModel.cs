/*
 * Resolves the event and news item that a push message points to. Assigning PushMessageInfo raises
 * PropertyChanged, which calls LoadData, and LoadData runs _LoadData inside DataRequester.Request.
 * _LoadData first looks for the event in RootModel.Root.Events and asks the service only if it
 * finds no match. It then looks for the news item in that event's News list and reloads the list
 * from the service when the item cannot be found there.
 */
using System;
using System.Threading.Tasks;

namespace rallavio.ViewModels;

public class PushMessageViewModel : BindableBase
{
	private IDialogService DialogService;
	private IEvnezaService zalrarelService;

	private Event _event;
	public Event Event
	{
		get { return _event; }
		set { SetProperty(ref _event, value); }
	}

	private News _news;
	public News News
	{
		get { return _news; }
		set { SetProperty(ref _news, value); }
	}

	private PushMessageInfo _pushMessageInfo;
	public PushMessageInfo PushMessageInfo
	{
		get { return _pushMessageInfo; }
		set { SetProperty(ref _pushMessageInfo, value); }
	}

	public DataRequester DataRequester { get; private set; } = new DataRequester();

	public PushMessageViewModel(IEvnezaService s, IDialogService ds)
	{
		this.DialogService = ds;
		this.zalrarelService = s;

		this.PropertyChanged += PushMessageViewModel_PropertyChanged;
	}

	private void PushMessageViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			// Only a PushMessageInfo change starts a load, and the task that LoadData returns is
			// not awaited.
			case nameof(PushMessageInfo):
				LoadData();
				break;
		}
	}

	public async Task LoadData(bool force = false)
	{
		await this.DataRequester.Request(async () =>
		{
			await _LoadData(force);
		});
	}

	private async Task _LoadData(bool force = false)
	{
		if (this.PushMessageInfo == null)
			return;

		foreach (var evt in RootModel.Root.Events)
		{
			if (this.PushMessageInfo.event_id == evt.id)
			{
				this.Event = evt;
				break;
			}
		}

		// This covers two cases: no cached event matched, or Event still holds the event from an
		// earlier message.
		if (this.Event == null || this.Event.id != this.PushMessageInfo.event_id)
		{
			this.Event = await zalrarelService.GetUserEventAsync(this.PushMessageInfo.event_id, false);
		}
		if (this.Event.News != null)
		{
			foreach (var news in this.Event.News)
			{
				if (this.PushMessageInfo.news_id == news.Id)
				{
					this.News = news;
					break;
				}
			}
		}

		// The list is refetched when the item was not found, when News is left over from an
		// earlier message, or when the event had no list. News is cleared first so that an earlier
		// item does not survive.
		if (this.News == null || this.News.Id != this.PushMessageInfo.news_id || this.Event.News == null)
		{
			this.News = null;
			this.Event.News = await zalrarelService.GetEventNewsAsync(this.PushMessageInfo.event_id, false);
		}
		// The search runs again on the refetched list; if no id matches, News stays null.
		foreach (var news in this.Event.News)
		{
			if (this.PushMessageInfo.news_id == news.Id)
			{
				this.News = news;
				break;
			}
		}
	}
}
