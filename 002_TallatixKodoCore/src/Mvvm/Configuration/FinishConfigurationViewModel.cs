/*
 * Declares a view model that adds only an empty constructor to its ViewModel base.
 */
using Tallatix.Kodo.Core.Infrastructure.Mvvm;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
    public class FinishConfigurationViewModel : ViewModel
    {
        public FinishConfigurationViewModel()
        {
        }
    }
}
