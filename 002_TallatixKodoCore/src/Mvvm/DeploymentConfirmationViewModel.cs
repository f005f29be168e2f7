/*
 * Deploys the application with a token. OnInitView shows a waiting message, sends the token and
 * the current Windows account name to the service, then sets DeploymentResultMessage and
 * IsDeploymentSucceeded from the result. The outcome, true or false, also goes to the
 * ApplicationDeployed callback when one is assigned, including when the call throws.
 */
using Tallatix.Kodo.Core.Infrastructure.Model;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Configuration;
using System;
using System.Security.Principal;
using Tallatix.Kodo.Core.Services.Api;
using Serilog;
namespace Tallatix.Kodo.Core.Mvvm
{
    // Warning! Try not to change private member namespaces
    public class DeploymentConfirmationViewModel : ViewModel
    {
        #region Private data fields

        private string _deploymentResultMessage;
        private bool _isDeploymentSucceeded;
        /// <summary>
        /// Token from the constructor, used only when the view initializes.
        /// </summary>
        private string _token;

        #endregion

        #region Public notification events

        /// <summary>
        /// Notification emitter
        /// </summary>
        public Action<Boolean> ApplicationDeployed;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes new instance of DeploymentConfirmationViewModel type.
        /// </summary>
        public DeploymentConfirmationViewModel(string token)
        {
            _token = token;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Starts loading data of a ViewModel instance.
        /// </summary>
        protected override void OnInitView()
        {
            try
            {
                // Set before the blocking service call so the waiting text is what shows in the
                // meantime.
                DeploymentResultMessage = Properties.Resources.WaitingMessage;

                // Name of the Windows identity the process runs under, sent to the service as the
                // owner.
                var owner = WindowsIdentity.GetCurrent().Name;
                using (var proxy = new ApiProxyService())
                {
                    proxy.Connect();
                    var result = proxy.ConfigureApplicationWithToken(_token, owner);
                    if (result.IsDeploymentSucceeded)
                    {
                        IsDeploymentSucceeded = true;
                        DeploymentResultMessage = "Installation Succeeded.";
                        // ApplicationDeployed is a plain delegate field, not an event, so it may
                        // be null and is checked before each call.
                        if (ApplicationDeployed != null)
                            ApplicationDeployed(true);
                    }
                    else
                    {
                        // On failure, the service's own Details text replaces the waiting message.
                        DeploymentResultMessage = result.Details;
                        IsDeploymentSucceeded = false;
                        if (ApplicationDeployed != null)
                            ApplicationDeployed(false);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception ends here. IsDeploymentSucceeded is left unchanged, false unless
                // set earlier, and no service details are shown.
                DeploymentResultMessage = "Installation Error.";
                Log.Error("Deployment error: KODO service is not responding");
                if (ApplicationDeployed != null)
                    ApplicationDeployed(false);
            }
        }

        #endregion Public Methods

        #region Public properties

        /// <summary>
        /// Gets or sets the value of the DeploymentResultMessage instance.
        /// </summary>
        public string DeploymentResultMessage
        {
            get
            {
                return _deploymentResultMessage;
            }
            set
            {
                _deploymentResultMessage = value;
                RaisePropertyChanged("DeploymentResultMessage");
            }
        }

        /// <summary>
        /// Gets or sets the value of the IsDeploymentSucceeded instance.
        /// </summary>
        public bool IsDeploymentSucceeded
        {
            get
            {
                return _isDeploymentSucceeded;
            }
            set
            {
                _isDeploymentSucceeded = value;
                RaisePropertyChanged("IsDeploymentSucceeded");
            }
        }

        #endregion Public properties
    }
}
