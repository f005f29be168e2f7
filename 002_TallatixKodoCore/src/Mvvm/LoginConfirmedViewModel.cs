using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Services.Api;
using Tallatix.Kodo.Core.Services.Enums;
using System.ComponentModel.DataAnnotations;

namespace Tallatix.Kodo.Core.Mvvm
{
    // Warning! Try not to change private member namespaces
    public class LoginConfirmedViewModel : ViewModel
    {
        #region Constructors

        /// <summary>
        /// Initializes new instance of LoginConfirmedViewModel type.
        /// </summary>
        public LoginConfirmedViewModel()
        {
        }

        #endregion Constructors
    }
}
