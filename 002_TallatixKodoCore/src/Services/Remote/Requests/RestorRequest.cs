namespace Tallatix.Kodo.Core.Services.Remote.Requests
{
    /// restore request
    public class RestorRequest
    {
        /// limit
        public int limit { get; set; }
        /// device guid
        public string deviceGuid { get; set; }
        /// offset
        public int offset { get; set; }
    }
}
