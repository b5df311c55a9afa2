/*
 * A page of search results; Data starts as an empty list.
 */
using System.Collections.Generic;

namespace velrofen.client
{
    public class SearchResult<T>
    {
        public int RecordsTotal { get; set; }
        public List<T> Data { get; set; } = new List<T>();
    }
}
