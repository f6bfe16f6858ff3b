// The settings class as the settings designer writes it; the values are in App.config.
namespace WatermarkAdd.Properties {
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool grayScaleColor {
            get {
                return ((bool)(this["grayScaleColor"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int waterMarkPosX {
            get {
                return ((int)(this["waterMarkPosX"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int waterMarkPosY {
            get {
                return ((int)(this["waterMarkPosY"]));
            }
        }
    }
}
