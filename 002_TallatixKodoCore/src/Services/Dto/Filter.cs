/*
 * Holds a text filter plus element-type and extension lists; the constructor starts both lists
 * empty and leaves filter null.
 */
using System.Collections.Generic;
using Tallatix.Kodo.Core.Services.Enums;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class Filter
    {
        public Filter()
        {
            fileTypes = new List<ElementType>();
            extensions = new List<string>();
        }

        public List<string> extensions { get; set; }
        public List<ElementType> fileTypes { get; set; }
        public string  filter { get; set; }
    }
}
