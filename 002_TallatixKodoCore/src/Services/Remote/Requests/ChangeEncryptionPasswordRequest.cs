namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// data for changing encryption password request
    public class ChangeEncryptionPasswordRequest
    {
        /// old encryption password
        public string oldPassword { get; set; }
        /// new encryption password
        public string password { get; set; }
    }
}
