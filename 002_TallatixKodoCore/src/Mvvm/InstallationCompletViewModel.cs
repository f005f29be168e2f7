/*
 * Holds the state of the screen shown when installation finishes: an information text bound to the
 * view, and a command that closes the application through a callback the host supplies.
 */
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using System;

namespace Tallatix.Kodo.Core.Mvvm
{
    public class InstallationCompletViewModel : ViewModel
    {
        public Action CloseApplication;

        private string _informationText = "Installation completed.";

        public InstallationCompletViewModel()
        {
            CloseApplicationCommand = new RelayCommand(OnCloseApplication);
        }

        public System.Windows.Input.ICommand CloseApplicationCommand { get; set; }

        public string InformationText
        {
            get { return _informationText; }
            set {
                _informationText = value;
                RaisePropertyChanged("InformationText");
            }
        }

        /// <summary>
        /// Does nothing when no CloseApplication callback has been set, so the command can run
        /// before a host wires it up.
        /// </summary>
        private void OnCloseApplication()
        {
            if (CloseApplication != null)
            {
                CloseApplication();
            }
        }
    }
}
