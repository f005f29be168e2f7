/*
 * Holds a list of Element records under the lower-case JSON key elements.
 */
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class ElementsListResponse
    {
        public List<Element> elements { get; set; }
    }
}
