/*
 * Link relations for paged results. The names are lowercase, so ToString gives self, first, prev,
 * next and last exactly as written.
 */
namespace Tallatix.Kodo.Core.Services.Dto 
{ 
    public enum Rel
    {
        self,
        first,
        prev,
        next,
        last
    }
}
