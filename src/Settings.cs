namespace mapUpdate
{


    public class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int RetryCount
        {
            get
            {
                return ((int)(this["RetryCount"]));
            }
            set
            {
                this["RetryCount"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.2")]
        public float MultipleRate
        {
            get
            {
                return ((float)(this["MultipleRate"]));
            }
            set
            {
                this["MultipleRate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TempFolder
        {
            get
            {
                return ((string)(this["TempFolder"]));
            }
            set
            {
                this["TempFolder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("false")]
        public bool IsUpgrade
        {
            get
            {
                return ((bool)(this["IsUpgrade"]));
            }
            set
            {
                this["IsUpgrade"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public int RetryInterval
        {
            get
            {
                return ((int)(this["RetryInterval"]));
            }
            set
            {
                this["RetryInterval"] = value;
            }
        }
    }
}
