namespace rallavio.Views.Components;

/// <summary>
/// Measures and arranges a FlexGrid by its rows and columns, as a Grid does.
/// </summary>
public class FlexGridLayoutManager(FlexGrid grid) : GridLayoutManager(grid) {}
