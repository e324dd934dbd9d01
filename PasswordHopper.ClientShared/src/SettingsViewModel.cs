/*
 * Exposes the password service and its settings to a settings screen as bindable properties and
 * commands. The constructor attaches one handler to change events from both the settings object
 * and the service. The handler tells them apart by sender and re-raises the change on this view
 * model so bindings refresh. Setters write straight through to the settings object, and that
 * object's own change event comes back through the same handler.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using CrossPlatformRuntime.ViewModels;
using CrossPlatformRuntime.ViewModels.Databinding;
using Cirrious.MvvmCross.ViewModels;

namespace PasswordHopper.ClientShared.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private readonly IPasswordServiceSettings settings;

        public SettingsViewModel(IPasswordService service)
            : base(service)
        {
            settings = passwordService.Settings;
            // Both sources share one handler, which dispatches on the sender's identity.
            settings.PropertyChanged += OnServicePropertyChanged;
            passwordService.PropertyChanged += OnServicePropertyChanged;
            AfterInitialize();
        }

        public ICommand NavigateToAddDevicePageCommand
        {
            // Each read of a command property builds a new RelayCommand, so a binding gets a fresh
            // instance every time it reads one.
            get { return new RelayCommand(() => ShowViewModel<AddDeviceViewModel>()); }
        }

        public ICommand NavigateToJoinGroupPageCommand
        {
            get { return new RelayCommand(() => ShowViewModel<JoinGroupViewModel>()); }
        }

        public ICommand CreateGroupCommand
        {
            get { return new RelayCommand(CreateGroup); }
        }

        public ICommand LeaveGroupCommand
        {
            get { return new RelayCommand(LeaveGroup); }
        }

        public ICommand SyncCommand
        {
            get { return new RelayCommand(Sync); }
        }

        [BoundMember(BindingMode = BindingMode.OneWay)]
        public bool SyncPending
        {
            get { return passwordService.SyncPending; }
        }

        [BoundMember]
        public bool IsFirstRun
        {
            get { return settings.IsFirstRun; }
            set { settings.IsFirstRun = value; }
        }

        [BoundMember]
        public string CircleId
        {
            get { return settings.CircleId; }
            set { settings.CircleId = value; }
        }

        [BoundMember(BindingMode = BindingMode.OneWay)]
        public bool HasCircleId
        {
            // Derived from CircleId, so a null or "" id gives false; it only refreshes because the
            // handler raises it when CircleId changes.
            get { return !String.IsNullOrEmpty(CircleId); }
        }

        [BoundMember]
        public async void CreateGroup()
        {
            // Runs only when no circle id exists yet; otherwise the call does nothing.
            if (!HasCircleId)
            {
                try
                {
                    await passwordService.CreateClientIdAsync();
                }
                catch (PasswordServiceException exc)
                {
                    // Only PasswordServiceException is turned into a message, using the text
                    // looked up for its error code.
                    AppContext.ShowMessage(ErrorStrings.Get(exc.ErrorCode));
                }
            }
        }

        [BoundMember]
        public void LeaveGroup()
        {
            passwordService.LeaveCircle();
        }

        [BoundMember]
        public void Sync()
        {
            passwordService.Sync();
        }

        private void OnServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == settings)
            {
                switch (e.PropertyName)
                {
                    case "CircleId":
                        RaisePropertyChanged(e);
                        // HasCircleId has no change source of its own, so it is raised here next
                        // to CircleId.
                        RaisePropertyChanged(() => HasCircleId);
                        break;
                    default:
                        RaisePropertyChanged(e);
                        break;
                }
            }
            else if (sender == passwordService)
            {
                // SyncPending is the only service property forwarded; other service changes are
                // ignored.
                switch (e.PropertyName)
                {
                    case "SyncPending":
                        RaisePropertyChanged(e);
                        break;
                }
            }
        }
    }
}
