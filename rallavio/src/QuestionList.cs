/*
 * Shows a list of asked questions, one QuestionViewCell per item, under a header that is built
 * from a template and bound to a header object. GetAllEventQuestionListView sets the item
 * template, the header template, the header and the items in one call, and then returns the same
 * instance. The header template stacks a title/description block over an EmptyScreenLayout. The
 * block's icon opens either a category link or a participants screen.
 */
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using rallavio.Util;
using rallavio.Helpers;
using rallavio.Converters;

namespace rallavio
{
	public class QuestionList : ListView
	{
		/// <summary>
		/// Uneven rows are on because cell heights vary with question length, attachment thumbnails
		/// and the optional category badge.
		/// </summary>
		public QuestionList ()
		{
			SeparatorVisibility = SeparatorVisibility.Default;
			SeparatorColor = AppUtil.COLOR_LIST_SEPARATOR;
			HasUnevenRows = true;
		}

		/// <summary>
		/// Each call replaces the templates, the header and the item source. The passed header is
		/// the header template's binding context, and the tap handler casts it to
		/// ListHeaderViewModel.
		/// </summary>
		public ListView GetAllEventQuestionListView(IList<AskedQuestion> questionList, Event _event, int selected_category, object header)
		{
			// A new cell is created per row with the same event and selected_category, so every
			// row follows the same category mode.
			ItemTemplate = new DataTemplate(() =>
			{
				return new QuestionViewCell(_event, selected_category);
			});
			HeaderTemplate = new DataTemplate(() =>
			{
				var headerLabel = new Label
				{
					FontSize = AppUtil.FontSizeName,
					FontAttributes = FontAttributes.Bold,
					TextColor = _event.SecondaryColor,
				};
				headerLabel.SetBinding(Label.TextProperty, "title");
				// The title label is hidden when the bound title is null, empty or whitespace, so
				// it leaves no blank line.
				headerLabel.SetBinding(VisualElement.IsVisibleProperty, "title", converter: new TypeValueConverter<string, bool>(args => !string.IsNullOrWhiteSpace(args)));

				var descriptionLabel = new Label
				{
					FontSize = AppUtil.FontSizeName,
					TextColor = AppUtil.COLOR_EXTRA_TEXT,
				};
				descriptionLabel.SetBinding(Label.TextProperty, "description");

				var wrapper = new Grid
				{
					Padding = new Thickness(AppUtil.SPACE_UNIT),
					ColumnSpacing = 5,
					BackgroundColor = Colors.White,
				};

				// Column 0 takes all remaining width for the two labels, and column 1 sizes itself
				// to the icon.
				wrapper.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
				wrapper.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

				wrapper.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
				wrapper.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

				wrapper.Add(headerLabel, 0, 0);
				wrapper.Add(descriptionLabel, 0, 1);

				var participantsIconContainer = new ContentView
				{
					Padding = new Thickness(3),
					Content = new ColorizedImage
					{
						HeightRequest = 25,
						WidthRequest = 25,
						Source = "Deelnemers_icon.png",
						Color = _event.SecondaryColor,
					}
				};

				// The icon appears only for a positive bound id: id 5 shows it, while id 0 or less
				// hides it.
				participantsIconContainer.SetBinding(VisualElement.IsVisibleProperty, "id", converter: new TypeValueConverter<int, bool>(args => args > 0));

				wrapper.Add(participantsIconContainer, 1, 0);
				// The icon spans both rows, so it sits beside the title and the description rather
				// than beside the title alone.
				Grid.SetRowSpan(participantsIconContainer, 2);

				var tapGestureRecognizer = new TapGestureRecognizer
				{
					Command = new DebounceCommand(async () => {
						
						// The view model is read when the tap happens, so the category used is
						// whatever the header is bound to at that moment.
						var category = (((ListHeaderViewModel) wrapper.BindingContext).QuestionCategory);

						// A non-blank info_hyperlink takes priority. Only when it is blank does
						// the tap push the participants screen.
						if (!string.IsNullOrWhiteSpace(category.info_hyperlink))
						{
							await LinkManager.Instance.NavigateToLink(_event, category.info_hyperlink, _event.PrimaryColor);
						}
						else
						{
							await App.PushAsync(new QuestionCategoryParticipantsScreen(category, _event), true);
						}
					})
				};
				participantsIconContainer.GestureRecognizers.Add(tapGestureRecognizer);

				var emptyScreenLayout = new EmptyScreenLayout();
				// When has_header is false only the title block is hidden. The empty-screen layout
				// in row 1 stays in the header.
				wrapper.SetBinding(VisualElement.IsVisibleProperty, "has_header");

				var headerLayout = new Grid();
				headerLayout.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
				// The second row is star-sized, so the empty-screen layout gets whatever height
				// remains after the auto-sized block.
				headerLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

				headerLayout.Add(wrapper, 0, 0);
				headerLayout.Add(emptyScreenLayout, 0, 1);
				return headerLayout;
			});

			Header = header;
			ItemsSource = questionList;
			return this;
		}
	}
}
