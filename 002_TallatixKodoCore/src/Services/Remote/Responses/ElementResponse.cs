namespace Tallatix.Kodo.Core.Services.Remote.Responses
{
    /// get element response
    public class ElementResponse
    {
        /// element
        public Element elements { get; set; }
    }
}
