/*
 * Wraps a list of Workstation records under Elements.
 */
using System.Collections.Generic;

namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    public class WorkstationsResponse
    {
        public List<Workstation> Elements { get; set; }
    }
}
