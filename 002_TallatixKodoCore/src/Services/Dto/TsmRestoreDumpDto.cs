using System;

namespace Tallatix.Kodo.Core.Services.Dto
{
    /// <summary>
    /// The restore state kept in ApplicationConfigurationManager.TsmRestoreDump.
    /// </summary>
    [Serializable]
    public class TsmRestoreDumpDto
    {
    }
}
