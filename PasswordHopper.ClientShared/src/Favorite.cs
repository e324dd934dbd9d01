/*
 * Wraps one favorite domain as a bindable item: selecting it looks up that domain's stored
 * password and announces it through AppContext, and removing it soft-deletes the entry by domain.
 * Favorites are equal when their domains match ignoring case, so "Mail.com" and "mail.com" count
 * as one.
 */
using System.Windows.Input;
using CrossPlatformRuntime.ViewModels;
using CrossPlatformRuntime.ViewModels.Databinding;
using PasswordHopper.Core;
using System;

namespace PasswordHopper.ClientShared.ViewModels
{
    public class Favorite : BaseViewModel
    {
        public readonly string _domain;
        public Favorite(string domain, IPasswordService service) : base(service)
        {
            _domain = domain;
            AfterInitialize();
        }

        #region Commands
        public ICommand SelectCommand
        {
            // Each read builds a new RelayCommand around Select.
            get { return new RelayCommand(() => Select()); }
        }

        public ICommand RemoveCommand
        {
            get { return new RelayCommand(() => Remove()); }
        }
        #endregion


        #region Databinding

        [BoundMember(BindingMode = BindingMode.ReadOnly)]
        public string Domain
        {
            get
            {
                return _domain;
            }
        }

        #endregion

        [BoundMember]
        public void Remove()
        {
            // Only Domain is set on the PasswordInfo passed to SoftDelete.
            passwordService.SoftDelete(new PasswordInfo { Domain = Domain });
        }

        [BoundMember]
        public async void Select()
        {
            PasswordInfo info = await passwordService.GetPasswordByDomain(Domain);

            // When no entry is found, no selection event is raised.
            if (info != null)
            {
                AppContext.RaisePasswordSelected(info);
            }
        }

        public override bool Equals(object o)
        {
            if (o is Favorite)
            {
                return ((Favorite)o).Domain.ToLower() == this.Domain.ToLower();
            }
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Lowercases like Equals so equal favorites share a hash; a null domain hashes as the
            // empty string.
            return (_domain ?? String.Empty).ToLower().GetHashCode();
        }
    }
}
