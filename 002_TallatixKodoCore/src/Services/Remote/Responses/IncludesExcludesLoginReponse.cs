namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// <summary>
    /// One include or exclude rule. A rule may set Dir, Ext, or both.
    /// </summary>
    public class IncludesExcludesLoginReponse
    {
        /// <summary>
        /// GET FROM OBJECT excludeConfig
        /// directory name which should be included/excluded during backup. It can be an absolute path or a relative one.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("dir")]
        public string Dir { get; set; }
        /// <summary>
        /// GET FROM OBJECT excludeConfig
        /// extension of file which should be included/excluded during backup
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ext")]
        public string Ext { get; set; }
        /// <summary>
        /// GET FROM OBJECT excludeConfig
        /// </summary>
        [Newtonsoft.Json.JsonProperty("mgmtClass")]
        public string MgmtClass { get; set; }
    }
}
