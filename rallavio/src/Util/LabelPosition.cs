namespace rallavio.Util
{
    /// <summary>
    /// Members run from the Minimum side to the Maximum side, with implicit values 0 through 4, so
    /// reordering changes stored or compared values.
    /// </summary>
    public enum LabelPosition
    {
        /// <summary>
        /// Positions the label at the start of a bar or pie slice.
        /// For example near the <see cref="OxyPlot.Axes.Axis.Minimum"/> value.
        /// </summary>
        Start,

        /// <summary>
        /// Positions the label before the bar's primary value 
        /// (or near the <see cref="OxyPlot.Axes.Axis.Minimum"/> 
        /// axis value if no baseline exists).
        /// </summary>
        BeforeBar,

        /// <summary>
        /// Positions the label at the center of a bar or pie slice.
        /// </summary>
        Center,

        /// <summary>
        /// Positions the label at the base of the bar's primary value 
        /// (or near the <see cref="OxyPlot.Axes.Axis.Maximum"/> axis 
        /// value if no baseline exists).
        /// </summary>
        AfterBar,

        /// <summary>
        /// Positions the label at the end of a bar or pie slice.
        /// For example near the <see cref="OxyPlot.Axes.Axis.Maximum"/>
        /// value.
        /// </summary>
        End
    }
}
