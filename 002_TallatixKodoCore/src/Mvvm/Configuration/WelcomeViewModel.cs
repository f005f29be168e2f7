/*
 * A view model with no members of its own beyond what ViewModel provides.
 */
using Tallatix.Kodo.Core.Infrastructure.Mvvm;

namespace Tallatix.Kodo.Core.Mvvm.Configuration
{
	public class WelcomeViewModel : ViewModel
	{
		
	}
}
