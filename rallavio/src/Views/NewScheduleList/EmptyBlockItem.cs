/*
 * Placeholder BlockItem that copies display fields from a real item, takes its name from the
 * block's Round_choice_label, clears EndTime and always ends up selected because the last
 * assignment sets IsSelected to true.
 */
namespace rallavio.Views.NewScheduleList
{
    public class EmptyBlockItem : BlockItem
    {
        public override bool IsEmpty => true;

        public EmptyBlockItem(BlockItem item)
        {
            Name = item.BlockModel.Round_choice_label;
            StartTime = item.StartTime;
            EndTime = string.Empty;
            IsSelected = item.IsSelected;
            IsSelectable = item.IsSelectable;
            DisplayType = item.DisplayType;
            DisplayCategory = item.DisplayCategory;
            IsSelected = true;
        }
    }
}
