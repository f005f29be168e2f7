// Stand-in for Tallatix.TsmApi.Net.TsmObjectType of the storage manager's client API.
namespace Tallatix.TsmApi.Net
{
    public enum TsmObjectType
    {
        FILE,
        DIRECTORY
    }
}
