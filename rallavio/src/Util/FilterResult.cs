/*
 * Names why a result came back empty, or whether to search again without a filter.
 */
using System.Net.Http;

namespace rallavio.Util
{
    public enum FilterResult
    {
        NoDataWithoutFilterAndSearch,
        NoDataWithSerach,
        NoDataWithFilter,
        SearchAgainWithoutFilter,
    }
}
