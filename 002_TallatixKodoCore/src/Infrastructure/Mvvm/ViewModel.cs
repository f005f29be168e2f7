/*
 * Base for screens that runs its loading hook on a worker task and answers the IDataErrorInfo
 * queries of WPF bindings. When a binding reads the indexer for a property, that property's
 * DataAnnotations attributes are checked by reflection and their messages are stored in
 * _validationErrors. Messages set through RaiseError go into _customErrors. GetErrors merges both
 * maps, and each map is read and written only under its own lock.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Tallatix.Kodo.Core.Infrastructure.Mvvm
{
    /// <summary>
    /// Base of the screens: loading on a worker task, cleanup, and IDataErrorInfo validation where
    /// the errors of a property's attributes and the errors raised by the screen accumulate.
    /// </summary>
    public abstract class ViewModel : PropertyChangedNotifier, IDataErrorInfo, IDisposable
    {
        /// <summary>
        /// One message per property; raising again for the same property replaces the earlier
        /// message.
        /// </summary>
        private readonly Dictionary<string, string> _customErrors = new Dictionary<string, string>();
        /// <summary>
        /// Attribute messages per property, replaced on each validation of that property and
        /// removed once it passes.
        /// </summary>
        private readonly Dictionary<string, List<string>> _validationErrors = new Dictionary<string, List<string>>();
        /// <summary>
        /// Set synchronously before the task starts, so a second call made while the first load is
        /// still running returns at once.
        /// </summary>
        private bool _isInitialized;
        private bool _isLoading;

        public string Error
        {
            get
            {
                // A null name matches every property, so all attribute messages come first and
                // then all raised ones.
                var errors = GetErrors(null);
                // Null tells the binding there is no error; several messages are joined one per
                // line.
                return errors.Count > 0 ? string.Join(Environment.NewLine, errors) : null;
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                // There is no equality check, so every set raises the notification, even when the
                // value is unchanged.
                _isLoading = value;
                RaisePropertyChanged("IsLoading");
            }
        }

        public string this[string propertyName]
        {
            get
            {
                // Validating on each read keeps the attribute messages current whenever the
                // binding asks.
                ValidateProperty(propertyName);
                var errors = GetErrors(propertyName);
                return errors.Count > 0 ? string.Join(Environment.NewLine, errors) : null;
            }
        }

        public void Dispose()
        {
            OnDispose();
        }

        /// <summary>
        /// Runs OnInitView on a worker task; without reinitialize a screen already initialised is
        /// left as it is.
        /// </summary>
        public Task InitView(bool reinitialize)
        {
            // With reinitialize true, OnInitView runs again even if it already ran.
            if (_isInitialized && !reinitialize)
            {
                // Returns an already completed task, so callers can await either path.
                return Task.FromResult(true);
            }
            _isInitialized = true;

            return Task.Factory.StartNew(() =>
            {
                try
                {
                    OnInitView();
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so the returned task still completes
                    // without a fault.
                    Log.Error(ex, GetType().Name + " InitView error:");
                }
            });
        }

        /// <summary>
        /// Walks the logical tree depth first and returns false at the first element with a binding
        /// validation error; a null element counts as valid.
        /// </summary>
        protected bool IsValid(DependencyObject element)
        {
            if (element == null)
            {
                return true;
            }
            return !System.Windows.Controls.Validation.GetHasError(element) &&
                   LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().All(IsValid);
        }

        protected virtual void OnDispose()
        {
        }

        protected virtual void OnInitView()
        {
        }

        /// <summary>
        /// When hasError is false the message is ignored. The notification is raised after the lock
        /// is released, and it makes the binding read the indexer again to pick up the change.
        /// </summary>
        protected void RaiseError(bool hasError, string propertyName, string message)
        {
            lock (_customErrors)
            {
                if (hasError)
                {
                    _customErrors[propertyName] = message;
                }
                else
                {
                    _customErrors.Remove(propertyName);
                }
            }
            RaisePropertyChanged(propertyName);
        }

        protected void Validate(string propertyName)
        {
            ValidateProperty(propertyName);
            RaisePropertyChanged(propertyName);
        }

        private List<string> GetErrors(string propertyName)
        {
            var errors = new List<string>();
            lock (_validationErrors)
            {
                // A null property name matches every key.
                errors.AddRange(_validationErrors.Where(e => propertyName == null || e.Key == propertyName).SelectMany(e => e.Value));
            }
            lock (_customErrors)
            {
                errors.AddRange(_customErrors.Where(e => propertyName == null || e.Key == propertyName).Select(e => e.Value));
            }
            return errors;
        }

        private void ValidateProperty(string propertyName)
        {
            // Indexers and names that are not public properties of the runtime type are skipped,
            // and any stored messages for them stay as they were.
            var property = string.IsNullOrEmpty(propertyName) ? null : GetType().GetProperty(propertyName);
            if (property == null || property.GetIndexParameters().Length > 0)
            {
                return;
            }

            var results = new List<ValidationResult>();
            Validator.TryValidateProperty(property.GetValue(this), new ValidationContext(this) { MemberName = propertyName }, results);

            lock (_validationErrors)
            {
                if (results.Count > 0)
                {
                    // The list is replaced, so messages that no longer apply drop out.
                    _validationErrors[propertyName] = results.Select(r => r.ErrorMessage).ToList();
                }
                else
                {
                    _validationErrors.Remove(propertyName);
                }
            }
        }
    }
}
