namespace Tallatix.Kodo.Core.Infrastructure.DTO
{
    /// <summary>
    /// Where a restored file comes from, which decides the download path.
    /// </summary>
    public enum RestoreSourceType
    {
        TSM,
        TSMEncrypted,
        MobileDevice,
        MobileDeviceEncrypted
    }
}
