namespace rallavio.Views.Components
{
    // Define an enum for the opening direction
    public enum OpenDirectionEnum
    {
        /// <summary>
        /// Right is the first member, so it is the default value.
        /// </summary>
        Right,
        Left,
    }
}
