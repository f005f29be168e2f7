/*
 * Kind of message shown to the user. None is 0.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum KodoMessageType
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        InfoDeleted = 4,
        InfoUpload = 5

    }
}
