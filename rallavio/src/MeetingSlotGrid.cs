/*
 * Lays out a view model's meeting slots as colored tiles on a twelve-column grid, where each
 * column is five minutes and each row is one hour. When the binding context is a
 * MeetingSlotGridViewModel, UpdateGrid clears the grid and walks Slots in order. For each slot it
 * turns the times into a starting column and a length in five-minute steps. A slot that crosses an
 * hour boundary is drawn as two tiles, the second on the next row from column 0. Each tile takes
 * its slot as binding context, so its time, icon, color and tap command come from that slot.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using rallavio.Util;
using System.ComponentModel;
using rallavio.Converters;
using FFImageLoading.Transformations;

namespace rallavio
{
    public class MeetingSlotGrid : Grid
    {
        /// <summary>
        /// Chooses which times place and label the tiles: true uses Start_Utc and End_Utc converted
        /// to device local time, false uses Start and End as stored. It is read only inside
        /// UpdateGrid, so a change takes effect on the next rebuild.
        /// </summary>
        public bool show_in_user_timezone { get; set; }

        public MeetingSlotGrid()
        {
            this.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.RowSpacing = 1;
            this.ColumnSpacing = 1;
            this.BackgroundColor = Colors.White;

            // Twelve equal columns, one per five minutes, make each grid row one hour; the column
            // indexes below are minutes divided by five.
            for (int i = 0; i < 12; i++)
            {
                this.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }
        }

        /// <summary>
        /// Draws the slots as soon as a MeetingSlotGridViewModel arrives and redraws whenever it
        /// reports a change to Slots; any other binding context leaves the current tiles in place.
        /// </summary>
        protected override void OnBindingContextChanged()
        {

            PropertyChangedEventHandler eventHandler = (sender, e) =>
            {
                if (e.PropertyName == nameof(MeetingSlotGridViewModel.Slots))
                {
                    UpdateGrid();
                }
            };

            if (this.BindingContext is MeetingSlotGridViewModel viewModel)
            {
                UpdateGrid();

                viewModel.PropertyChanged -= eventHandler;
                viewModel.PropertyChanged += eventHandler;
            }
        }

        private void UpdateGrid()
        {
            // Clearing first makes each call a full rebuild; without it, tiles from the previous
            // layout would stay under the new ones.
            this.Children.Clear();

            if (this.BindingContext is MeetingSlotGridViewModel viewModel)
            {

                // These carry over from one slot to the next: startRow is the current hour row,
                // startMinute is the column of the current tile, and lastSlot is the slot drawn
                // before, used to decide when to move down a row.
                int startMinute = 0;
                int startRow = 0;
                MeetingSlotViewModel lastSlot = null;
                foreach (MeetingSlotViewModel slot in viewModel.Slots)
                {

                    DateTime startTime;
                    DateTime endTime;
                    if (show_in_user_timezone)
                    {
                        startTime = slot.Start_Utc.ToLocalTime().DateTime;
                        endTime = slot.End_Utc.ToLocalTime().DateTime;
                    }
                    else
                    {
                        startTime = slot.Start;
                        endTime = slot.End;
                    }

                    // Length in five-minute columns, rounded; for example 10:10 to 10:40 gives 30
                    // / 5 = 6.
                    int duration = (int)Math.Round(endTime.Subtract(startTime).TotalMinutes / 5);
                    int rows = 1;
                    // Comparing against one minute before the end keeps a slot that ends exactly
                    // on the hour in one row: 10:30 to 11:00 compares hour 10 with 10:59, so rows
                    // stays 1. A slot from 10:50 to 11:20 gets two rows, and no slot gets more
                    // than two.
                    if (startTime.Hour != endTime.AddMinutes(-1).Hour)
                    {
                        rows = 2;
                    }
                    // The first slot goes on row 0 whatever its hour. Each later slot moves down
                    // one row when it starts in a different hour from the previous slot's last
                    // minute, and only by one row however many hours lie between them.
                    if (lastSlot != null)
                    {
                        DateTime endMinusOne;
                        if (show_in_user_timezone)
                        {
                            DateTimeOffset endMinusOneLocal = lastSlot.End_Utc;
                            endMinusOneLocal = endMinusOneLocal.ToLocalTime();
                            endMinusOneLocal = endMinusOneLocal.AddMinutes(-1);
                            if (endMinusOneLocal.Hour != startTime.Hour)
                            {
                                startRow++;
                            }
                        }
                        else
                        {
                            endMinusOne = lastSlot.End;
                            endMinusOne = endMinusOne.AddMinutes(-1);
                            if (endMinusOne.Hour != startTime.Hour)
                            {
                                startRow++;
                            }
                        }
                    }
                    for (var j = 0; j < rows; j++)
                    {
                        double height = 44;
                        int rotation = 0;
                        double alignBottomVertically = 0.5;
                        // The second piece continues on the next row from column 0 with only the
                        // columns left after the first piece. For 10:50 to 11:20, startMinute is
                        // 10 and duration is 6, so 6 - (12 - 10) = 4 remain. This relies on
                        // startMinute still holding the first piece's column.
                        if (j == 1)
                        {
                            startRow++;
                            duration -= (12 - startMinute);
                            startMinute = 0;
                        }
                        else
                        {
                            // Round(50 / 5) gives column 10 for a slot starting at 10:50.
                            startMinute = (int)Math.Round((double)startTime.Minute / 5);
                        }
                        // The span stops at the end of the row: 10 + 6 > 12 gives 12 - 10 = 2
                        // columns for the first piece of the 10:50 slot.
                        int span = (duration + startMinute) > 12 ? 12 - startMinute : duration;
                        // A one-column tile is too narrow for horizontal text, so its time label
                        // is turned 90 degrees, the tile is made taller and the icon moves to the
                        // bottom.
                        if (duration == 1)
                        {
                            rotation = 90;
                            height = 60;
                            alignBottomVertically = 1;
                        }

                        // A multi-column slot whose first piece would get only the last column is
                        // widened to two columns.
                        if (span == 1 && duration > 1 && startMinute > 0)
                        {
                            span = 2;
                        }

                        // Only the first piece of a slot shows its start time; the continuation on
                        // the next row has no label.
                        Label time = new Label
                        {
                            TextColor = Colors.White,
                            FontSize = AppUtil.FontSizeDefault,
                            FontAttributes = FontAttributes.Bold,
                            Rotation = rotation,
                            HorizontalTextAlignment = TextAlignment.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            IsVisible = j == 0,
                        };
                        if (show_in_user_timezone)
                        {
                            // The path resolves against the slot, which becomes the layout's
                            // binding context below; the UTC start goes through
                            // UtcDateTimeOffsetToLocalDateTimeOffsetConverter before the HH:mm
                            // formatting.
                            time.SetBinding(Label.TextProperty, nameof(MeetingSlotViewModel.Start_Utc), stringFormat: "{0:HH:mm}", converter: new UtcDateTimeOffsetToLocalDateTimeOffsetConverter());
                        }
                        else
                        {
                            time.SetBinding(Label.TextProperty, nameof(MeetingSlotViewModel.Start), stringFormat: "{0:HH:mm}");
                        }

                        var icon = new Image();
                        icon.HeightRequest = 20;
                        icon.WidthRequest = 20;
                        icon.Opacity = 0.5;
                        icon.SetBinding(Image.SourceProperty, nameof(MeetingSlotViewModel.IconFile));

                        var layout = new AbsoluteLayout();

                        layout.Padding = new Thickness(duration == 2 ? 3 : 5, 2);
                        layout.HorizontalOptions = LayoutOptions.FillAndExpand;
                        layout.VerticalOptions = LayoutOptions.FillAndExpand;
                        layout.HeightRequest = height;
                        // A proportional x of 1 pins the icon to the right edge; y is 0.5 for
                        // centered, or 1 for the bottom in rotated one-column tiles.
                        AbsoluteLayout.SetLayoutBounds(icon, new Rect(1, alignBottomVertically, 20, 20));
                        AbsoluteLayout.SetLayoutFlags(icon, AbsoluteLayoutFlags.PositionProportional);
                        // The label bounds are absolute. For a rotated label, width and height
                        // swap, so the tile's 60-unit height becomes the label's width and its
                        // height follows the span.
                        AbsoluteLayout.SetLayoutBounds(time, new Rect(rotation == 90 ? -20.33333 : 0, rotation == 90 ? 18 : 0, rotation == 90 ? height : (26.66666 * span), rotation == 90 ? (26.66666 * span) : height));
                        AbsoluteLayout.SetLayoutFlags(time, AbsoluteLayoutFlags.None);
                        layout.SetBinding(BackgroundColorProperty, nameof(MeetingSlotViewModel.Color));
                        // The slot is both the tile's binding source and its command parameter, so
                        // tapping a tile runs that slot's SelectCommand with the slot itself.
                        layout.BindingContext = slot;
                        var tapGestureRecognizer = new TapGestureRecognizer();
                        tapGestureRecognizer.CommandParameter = slot;
                        tapGestureRecognizer.Command = slot.SelectCommand;
                        layout.GestureRecognizers.Add(tapGestureRecognizer);
                        layout.Add(icon);
                        layout.Add(time);
                        this.Add(layout, startMinute, startRow);
                        if (span > 1)
                        {
                            Grid.SetColumnSpan(layout, span);
                        }

                        lastSlot = slot;
                    }
                }
            }
        }
    }
}
