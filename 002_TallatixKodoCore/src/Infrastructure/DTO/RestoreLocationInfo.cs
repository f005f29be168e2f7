/*
 * Carries a directory path and its root as two settable strings, with no checks between them.
 */
namespace Tallatix.Kodo.Core.Infrastructure.DTO
{
    public class RestoreLocationInfo
    {
        public string directoryPath { get; set; }
        public string directoryRoot { get; set; }
    }
}
