/*
 * Contract for types that expose one read-only DateTime through SortDate.
 */
using System;

namespace rallavio.IClasses
{
    public interface IDateSortable
    {
        DateTime SortDate
        {
            get;
        }
    }
}
