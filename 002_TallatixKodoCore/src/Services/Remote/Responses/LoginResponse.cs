namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// <summary>
    /// Payload the server returns on sign-in, including backend node credentials and the policy.
    /// </summary>
    public class LoginResponse
    {
        [Newtonsoft.Json.JsonProperty("clientId")]
        public string ClientId { get; set; }
        /// <summary>
        /// GET FROM OBJECT clientConfig
        /// used for communication with tallatix backend
        /// </summary>
        [Newtonsoft.Json.JsonProperty("clientSecret")]
        public string ClientSecret { get; set; }

        /// <summary>
        /// GET FROM OBJECT clientConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("deploymentPkgEligible")]
        public DeploymentPkgEligible DeploymentPkgEligible { get; set; }

        /// <summary>
        /// GET FROM OBJECT clientConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("deploymentPkgInstalled")]
        public DeploymentPkgEligible DeploymentPkgInstalled { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("details")]
        public string Details { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("deviceAlias")]
        public string DeviceAlias { get; set; }
        /// <summary>
        /// Identifies this device to the server.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("deviceGuid")]
        public string DeviceGuid { get; set; }

        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("email")]
        public string Email { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("encrypted")]
        public bool Encrypted { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("excludePolicy")]
        public ExcludePolicyLoginResponse ExcludePolicy { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("fileTransferThroughAPIOnly")]
        public bool FileTransferThroughAPIOnly { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("firstBackupDone")]
        public string FirstBackupDone { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("isActivated")]
        public string IsActivated { get; set; }

        /// <summary>
        /// BASE64 string for user password for current device.
        /// </summary>

        [Newtonsoft.Json.JsonProperty("passwordCookie")]
        public string PasswordCookie { get; set; }
        /// <summary>
        /// GET FROM OBJECT details
        /// </summary>
        [Newtonsoft.Json.JsonProperty("photoMD5")]
        public string PhotoMD5 { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// TSM (Backend) server string address.
        /// </summary>

        [Newtonsoft.Json.JsonProperty("tsmAddress")]
        public string TsmAddress { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// TSM node name, which is used to login on backend.
        /// </summary>

        [Newtonsoft.Json.JsonProperty("tsmNode")]
        public string TsmNode { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// TSM node password which is used to login on backend.
        /// </summary>

        [Newtonsoft.Json.JsonProperty("tsmPassword")]
        public string TsmPassword { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// TSM port number.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tsmPort")]
        public int? TsmPort { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// timestamp for specified file format: int64
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tsmSslCertTs")]
        public long? TsmSslCertTs { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// TSM SSL port number.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tsmSslPort")]
        public int? TsmSslPort { get; set; }

        /// <summary>
        /// Has no summary source. It is read straight from the top-level key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("useKodoApi")]
        public bool UseKodoApi { get; set; }

        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("userFullName")]
        public string UserFullName { get; set; }
        /// <summary>
        /// GET FROM OBJECT user info
        /// </summary>
        [Newtonsoft.Json.JsonProperty("userGuid")]
        public string UserGuid { get; set; }
    }
}
