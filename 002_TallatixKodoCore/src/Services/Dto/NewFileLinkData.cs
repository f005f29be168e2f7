/*
 * Holds a path, password and lifetime for creating a file link.
 */
namespace Tallatix.Kodo.Core.Services.Dto
{
    public class NewFileLinkData
    {
        public long LifeTime { get; set; }

        public string Password { get; set; }

        public string Path { get; set; }
    }
}
