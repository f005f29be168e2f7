/*
 * Splits notifications into Kodo history and file history, with None last at 2.
 */
namespace Tallatix.Kodo.Core.Services.Enums
{
    public enum NotificationCategory
    {
        KodoHistory = 0,
        FileHistory,
        None
    }
}
