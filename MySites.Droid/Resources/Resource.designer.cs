// Kept by hand to match Resources/: the ids that a Xamarin build would generate from them.
namespace MySites.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int ic_drawer = 0x7f020000;
        }

        public partial class Layout
        {
            public const int add_device = 0x7f030000;
            public const int favorite_item = 0x7f030001;
            public const int join_group = 0x7f030002;
            public const int main = 0x7f030003;
            public const int settings = 0x7f030004;
        }

        public partial class String
        {
            public const int app_name = 0x7f040000;
            public const int syncServerUrl = 0x7f040001;
            public const int favoritesMenuOpenText = 0x7f040002;
            public const int favoritesMenuCloseText = 0x7f040003;
            public const int masterPasswordHint = 0x7f040004;
            public const int domainHint = 0x7f040005;
            public const int domainInvalidText = 0x7f040006;
            public const int userNameHint = 0x7f040007;
            public const int maskedPassword = 0x7f040008;
            public const int filterHint = 0x7f040009;
            public const int addDefaultSitesText = 0x7f04000a;
            public const int clearFilterText = 0x7f04000b;
            public const int removeText = 0x7f04000c;
            public const int favoritesText = 0x7f04000d;
            public const int unmaskPasswordsText = 0x7f04000e;
            public const int copyText = 0x7f04000f;
            public const int copyPasswordText = 0x7f040010;
            public const int copyUserNameText = 0x7f040011;
            public const int openSiteText = 0x7f040012;
            public const int saveText = 0x7f040013;
            public const int clearText = 0x7f040014;
            public const int settingsText = 0x7f040015;
            public const int createGroupText = 0x7f040016;
            public const int leaveGroupText = 0x7f040017;
            public const int syncText = 0x7f040018;
            public const int syncPendingText = 0x7f040019;
            public const int addDeviceText = 0x7f04001a;
            public const int joinGroupText = 0x7f04001b;
            public const int createCodeText = 0x7f04001c;
            public const int doneText = 0x7f04001d;
            public const int codeHint = 0x7f04001e;
            public const int joinText = 0x7f04001f;
        }

        public partial class Id
        {
            public const int codeText = 0x7f050000;
            public const int createCodeButton = 0x7f050001;
            public const int doneButton = 0x7f050002;
            public const int faviconImage = 0x7f050003;
            public const int domainText = 0x7f050004;
            public const int removeButton = 0x7f050005;
            public const int codeEdit = 0x7f050006;
            public const int joinButton = 0x7f050007;
            public const int drawer_layout = 0x7f050008;
            public const int masterPasswordEdit = 0x7f050009;
            public const int domainEdit = 0x7f05000a;
            public const int domainInvalidText = 0x7f05000b;
            public const int userNameEdit = 0x7f05000c;
            public const int lengthText = 0x7f05000d;
            public const int lengthBar = 0x7f05000e;
            public const int toggleSpecialCharacterRequirementButton = 0x7f05000f;
            public const int passwordText = 0x7f050010;
            public const int maskedPasswordText = 0x7f050011;
            public const int filterEdit = 0x7f050012;
            public const int addDefaultSitesText = 0x7f050013;
            public const int clearFilterText = 0x7f050014;
            public const int favoritesList = 0x7f050015;
            public const int circleIdText = 0x7f050016;
            public const int createGroupButton = 0x7f050017;
            public const int joinGroupButton = 0x7f050018;
            public const int addDeviceButton = 0x7f050019;
            public const int syncButton = 0x7f05001a;
            public const int syncPendingText = 0x7f05001b;
            public const int leaveGroupButton = 0x7f05001c;
            public const int action_open_favorites = 0x7f05001d;
            public const int action_toggle_show_password = 0x7f05001e;
            public const int action_copy = 0x7f05001f;
            public const int action_copy_password = 0x7f050020;
            public const int action_copy_user_name = 0x7f050021;
            public const int action_open_site = 0x7f050022;
            public const int action_save = 0x7f050023;
            public const int action_clear = 0x7f050024;
            public const int action_settings = 0x7f050025;
        }

        public partial class Menu
        {
            public const int main = 0x7f060000;
        }
    }
}
