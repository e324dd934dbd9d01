/*
 * Holds the password screen's inputs and derives the site password from them on every read of
 * HashedPassword, so no generated password is kept and the same inputs give the same password on
 * any device. Every setter that feeds the derivation goes through Changed, which also announces
 * HashedPassword, so bound views recompute it. Sites chosen elsewhere arrive through the
 * AppContext.PasswordSelected event and are copied in by Fill. Save hands the current settings to
 * the service, never the password itself.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CrossPlatformRuntime.ViewModels.Databinding;
using PasswordHopper.Core;

namespace PasswordHopper.ClientShared.ViewModels
{
    /// <summary>
    /// The password screen: the master password and a site's domain give the site's password,
    /// of the chosen length and special-character rule.
    /// </summary>
    public class PasswordViewModel : BaseViewModel
    {
        private const string Alphanumerics = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private const string Symbols = "!@#$%^&*-_+=?";
        /// <summary>
        /// Needs at least two labels of letters, digits or hyphens joined by dots, in any case:
        /// "example.com" and "a-b.co.uk" match, while "localhost" and "a..b" don't.
        /// </summary>
        private static readonly Regex DomainPattern = new Regex(@"^[a-z0-9-]+(\.[a-z0-9-]+)+$", RegexOptions.IgnoreCase);

        private string masterPassword;
        private string domain;
        private string userName;
        private int length = PasswordInfo.DefaultLength;
        private SpecialCharacterRequirement specialCharacterRequirement;
        private bool isShowingPassword;

        public PasswordViewModel(IPasswordService service)
            : base(service)
        {
            AppContext.PasswordSelected += Fill;
            AfterInitialize();
        }

        [BoundMember]
        public string MasterPassword
        {
            get { return masterPassword; }
            set { masterPassword = value; Changed("MasterPassword"); }
        }

        [BoundMember]
        public string Domain
        {
            get { return domain; }
            set { domain = value; Changed("Domain", "DomainValid"); }
        }

        [BoundMember]
        public string UserName
        {
            get { return userName; }
            set { userName = value; RaisePropertyChanged(() => UserName); }
        }

        [BoundMember]
        public int Length
        {
            get { return length; }
            set { length = value; Changed("Length"); }
        }

        [BoundMember]
        public SpecialCharacterRequirement SpecialCharacterRequirement
        {
            get { return specialCharacterRequirement; }
            set { specialCharacterRequirement = value; Changed("SpecialCharacterRequirement"); }
        }

        [BoundMember(BindingMode = BindingMode.ReadOnly)]
        public bool IsShowingPassword
        {
            get { return isShowingPassword; }
            private set { isShowingPassword = value; RaisePropertyChanged(() => IsShowingPassword); }
        }

        /// <summary>
        /// An empty domain counts as valid: there is just nothing to save yet.
        /// </summary>
        [BoundMember(BindingMode = BindingMode.ReadOnly)]
        public bool DomainValid
        {
            get { return string.IsNullOrEmpty(Domain) || DomainPattern.IsMatch(Domain.Trim()); }
        }

        [BoundMember(BindingMode = BindingMode.ReadOnly)]
        public string HashedPassword
        {
            get { return Generate(MasterPassword, Domain, Length, SpecialCharacterRequirement); }
        }

        [BoundMember]
        public void Save()
        {
            // A length of 0 reaches the service as a domain-only entry, which it adds with the
            // default length only where the domain isn't stored yet.
            if (DomainValid && !string.IsNullOrEmpty(Domain))
            {
                passwordService.SavePassword(new PasswordInfo { Domain = Domain, UserName = UserName, Length = Length, SpecialCharacterRequirement = SpecialCharacterRequirement });
            }
        }

        /// <summary>
        /// Clears the site; the master password stays.
        /// </summary>
        [BoundMember]
        public void Clear()
        {
            Fill(new PasswordInfo { Length = PasswordInfo.DefaultLength });
        }

        [BoundMember]
        public void ToggleShowHide()
        {
            IsShowingPassword = !IsShowingPassword;
        }

        /// <summary>
        /// Stops following the favorites' selection, for a screen that is going away.
        /// </summary>
        public void Detach()
        {
            AppContext.PasswordSelected -= Fill;
        }

        /// <summary>
        /// Each assignment goes through its setter, so every one raises its own change and
        /// HashedPassword again; MasterPassword is left alone.
        /// </summary>
        private void Fill(PasswordInfo info)
        {
            Domain = info.Domain;
            UserName = info.UserName;
            Length = info.Length;
            SpecialCharacterRequirement = info.SpecialCharacterRequirement;
        }

        /// <summary>
        /// Announces the named properties and then HashedPassword, which is derived from all of
        /// them; UserName's setter bypasses this because the password doesn't depend on it.
        /// </summary>
        private void Changed(params string[] names)
        {
            foreach (var name in names)
            {
                RaisePropertyChanged(name);
            }
            RaisePropertyChanged(() => HashedPassword);
        }

        /// <summary>
        /// Derives the password's characters from the master password, salted with the domain.
        /// None gives letters and digits; One, exactly one symbol among them; Symbol, symbols
        /// anywhere and at least one.
        /// </summary>
        private static string Generate(string master, string domain, int length, SpecialCharacterRequirement rule)
        {
            if (string.IsNullOrEmpty(master) || string.IsNullOrWhiteSpace(domain) || length <= 0)
            {
                return string.Empty;
            }

            // Trimming and lowercasing the salt matches how the service stores domains, so "
            // Example.COM" and "example.com" give the same password.
            var salt = Encoding.UTF8.GetBytes(domain.Trim().ToLowerInvariant());
            // Asks for one byte per character plus one more byte, which picks where the required
            // symbol goes; the derivation is 1000 rounds of PBKDF2 with SHA-256.
            var bytes = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(master), salt, 1000, HashAlgorithmName.SHA256, length + 1);
            var alphabet = rule == SpecialCharacterRequirement.Symbol ? Alphanumerics + Symbols : Alphanumerics;
            // Each byte picks a character by remainder: with the 62-character alphabet, byte 200
            // gives 200 % 62 = 14, the letter O; the Symbol rule uses all 75 characters.
            var chars = bytes.Take(length).Select(b => alphabet[b % alphabet.Length]).ToArray();
            if (rule == SpecialCharacterRequirement.One || (rule == SpecialCharacterRequirement.Symbol && !chars.Any(c => Symbols.IndexOf(c) >= 0)))
            {
                // For length 4, bytes[4] = 9 gives position 9 % 4 = 1, and bytes[1] = 30 puts
                // Symbols[30 % 13 = 4], the "%", there; length is above 0 here, so the remainder
                // never divides by zero.
                var at = bytes[length] % length;
                chars[at] = Symbols[bytes[at] % Symbols.Length];
            }
            return new string(chars);
        }
    }
}
