/*
 * Text filter plus file-type and extension string lists, which the constructor starts empty;
 * Filter is left null.
 */
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Dto
{
    public class ListFilterData
    {
        public ListFilterData()
        {
            FileTypes = new List<string>();
            Extensions = new List<string>();
        }

        public List<string> Extensions { get; set; }

        public List<string> FileTypes { get; set; }

        public string Filter { get; set; }
    }
}
