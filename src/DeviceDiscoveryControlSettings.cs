/*
 * Holds the device-filter flag as a user-scoped application setting tied to a component; the
 * indexer reads and writes it under the property's own name, and its default string "true" is
 * converted to a bool.
 */
using System.Configuration;

namespace DeviceDiscoveryControl {
    // Class allowing DeviceDiscoveryControl properties to be saved
    internal class DeviceDiscoveryControlSettings : System.Configuration.ApplicationSettingsBase {
        public DeviceDiscoveryControlSettings(System.ComponentModel.IComponent comp) : base(comp) {
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("true")]
        public bool ShowOnlyCrestronDevices {
            get {
                return ((bool)(this["ShowOnlyCrestronDevices"]));
            }
            set {
                this["ShowOnlyCrestronDevices"] = value;
            }
        }
    }
}
