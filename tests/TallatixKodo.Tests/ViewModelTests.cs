using System;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Mvvm;
using Tallatix.Kodo.Core.Mvvm.Restore;
using Tallatix.Kodo.Core.Services.Remote.Responses;
using Xunit;

namespace TallatixKodo.Tests
{
    // The password policy checks SetPasswordViewModel runs on every keystroke.
    public class ViewModelTests
    {
        private static readonly PasswordPolicyResult FullPolicy = new PasswordPolicyResult
        {
            MinPasswordLength = 8,
            UseLowerCaseLetters = true,
            UseUpperCaseLetters = true,
            UseNumbers = true,
            UseSpecialCharacters = true
        };

        [Theory]
        [InlineData("Secret#42", true)]
        [InlineData("Sec#42", false)]      // too short
        [InlineData("secret#42", false)]   // no uppercase
        [InlineData("SECRET#42", false)]   // no lowercase
        [InlineData("Secret#xy", false)]   // no digit
        [InlineData("Secret442", false)]   // no special character
        [InlineData("Secret#42ł", false)]  // a character outside printable ASCII
        public void PasswordPolicy_RequiresEachClassTheServerAsksFor(string password, bool valid)
        {
            Assert.Equal(valid, PasswordValidatorHelper.IsPasswordValid(password, FullPolicy));
        }

        [Fact]
        public void PasswordPolicy_WithoutRules_StillRefusesControlCharacters()
        {
            var policy = new PasswordPolicyResult { MinPasswordLength = 1 };

            Assert.True(PasswordValidatorHelper.IsPasswordValid("abc", policy));
            Assert.False(PasswordValidatorHelper.IsPasswordValid("a\tb", policy));
            Assert.False(PasswordValidatorHelper.IsNotContainSpecialUnAllowedCharacters("a\tb"));
        }

        // The restore tree of a mobile device. Its folders are listed by the server; here the
        // device's listing is left out and its folders are added by hand.
        private class MobileDevice : DeviceItemViewModel
        {
            public MobileDevice()
                : base(new DeviceListRecordForDevice { Name = "phone", Guid = Guid.NewGuid().ToString() }, null, "",
                    DateTime.Now, TreeViewItemType.Mobile, false, true)
            {
            }

            protected override void LoadChildrenSynch()
            {
                IsLoaded = true;
            }
        }

        [Fact]
        public void RestoreTree_NestedMobileFolder_ComesFromItsDevice()
        {
            var device = new MobileDevice();
            var dcim = new MobileDirectoryViewModel("DCIM", "/DCIM", device, device, DateTime.Now, false, false, false);
            var camera = new MobileDirectoryViewModel("Camera", "/DCIM/Camera", dcim, device, DateTime.Now, false, false, false);

            Assert.Equal("phone", camera.OriginalDevice);
        }

        [Fact]
        public void RestoreTree_ExpandsToTopLevelMobileFolder()
        {
            var device = new MobileDevice();
            var dcim = new MobileDirectoryViewModel("DCIM", "/DCIM", device, device, DateTime.Now, false, false, false);
            device.Children.Add(dcim);

            // The path a selected top-level folder leaves as the device's current path.
            device.ExpandToSelectedDirectory(dcim.TreePath);

            Assert.True(dcim.IsSelected);
        }
    }
}
