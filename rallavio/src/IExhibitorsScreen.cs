/*
 * Exposes a screen's exhibitor data and its selected category filters, and lets those filters be
 * applied to a list.
 */
namespace rallavio;

public interface IExhibitorsScreen
{
    ExhibitorsResult ExhibitorsResult { get; }
    List<Exhibitor> AllExhibitors { get; }
    Dictionary<string, List<CategoryOption>> SelectedFiltersDic { get; set; }
    void PerformFilterMultiselection(Dictionary<string, List<CategoryOption>> selectedFilter, List<Exhibitor> exhibitorsList);
}
