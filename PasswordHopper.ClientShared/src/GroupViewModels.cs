/*
 * Two screens for group membership: one asks the password service for a code and shows it, the
 * other sends the code the user typed so this device joins that group. Both catch only
 * PasswordServiceException and turn its error code into a message through ErrorStrings, leaving
 * Code as it was.
 */
using System.Windows.Input;
using CrossPlatformRuntime.ViewModels;
using CrossPlatformRuntime.ViewModels.Databinding;

namespace PasswordHopper.ClientShared.ViewModels
{
    /// <summary>
    /// Shows a code with which another device joins this device's group.
    /// </summary>
    public class AddDeviceViewModel : BaseViewModel
    {
        private string code;

        public AddDeviceViewModel(IPasswordService service)
            : base(service)
        {
            AfterInitialize();
        }

        [BoundMember(BindingMode = BindingMode.ReadOnly)]
        public string Code
        {
            get { return code; }
            private set { code = value; RaisePropertyChanged(() => Code); }
        }

        [BoundMember]
        public async void GetCode()
        {
            try
            {
                // The service refuses with NoGroup before asking the server when this device is in
                // no group, so a code is only shown for a device that is already in one.
                Code = await passwordService.GetJoinCodeAsync();
            }
            catch (PasswordServiceException exc)
            {
                AppContext.ShowMessage(ErrorStrings.Get(exc.ErrorCode));
            }
        }
    }

    /// <summary>
    /// Joins this device to the group of the code that the user types.
    /// </summary>
    public class JoinGroupViewModel : BaseViewModel
    {
        private string code;

        public JoinGroupViewModel(IPasswordService service)
            : base(service)
        {
            AfterInitialize();
        }

        [BoundMember]
        public string Code
        {
            get { return code; }
            set { code = value; RaisePropertyChanged(() => Code); }
        }

        public ICommand JoinCommand
        {
            get { return new RelayCommand(Join); }
        }

        [BoundMember]
        public async void Join()
        {
            try
            {
                // The service trims the code, and on success records the group and runs a first
                // sync; a code the server doesn't know fails with InvalidJoinCode.
                await passwordService.JoinCircleAsync(Code);
            }
            catch (PasswordServiceException exc)
            {
                AppContext.ShowMessage(ErrorStrings.Get(exc.ErrorCode));
            }
        }
    }
}
