/*
 * Generic wrapper holding Elements of type T beside three integer counters, Length, Offset and
 * Limit, with no JSON name mapping.
 */
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class ListResult<T>
    {
        public int Length { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
        public List<T> Elements { get; set; }
    }
}
