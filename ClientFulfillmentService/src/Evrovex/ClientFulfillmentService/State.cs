/*
 * Holds the service's persistent settings as an ApplicationSettingsBase subclass reached through
 * one synchronized Default instance. Each property reads or writes the settings indexer under its
 * own name. Each is user-scoped and names UserlessSettingsProvider as its provider, so loading and
 * saving go through that provider. ClientFulfillmentService reads and updates NumUpgradesCompleted
 * and LastUpgradeTime to throttle upgrades and calls Save on suspend-type power events.
 */
namespace Torritix.Evrovex.ClientFulfillmentService {
    using System;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class State : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// ApplicationSettingsBase.Synchronized returns a thread-safe wrapper. This matters because
        /// the initialization timer thread and the service control thread both reach this one
        /// instance.
        /// </summary>
        private static State defaultInstance = ((State)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new State())));
        
        public State() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
        
        /// <summary>
        /// Callers use this shared instance; a separately constructed State would be neither shared
        /// nor synchronized.
        /// </summary>
        public static State Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Each getter casts the indexer's object to the property type, so a stored value of a
        /// different type makes the getter throw InvalidCastException.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        public EntitlementListWrapper Entitlements {
            get {
                return ((EntitlementListWrapper)(this["Entitlements"]));
            }
            set {
                this["Entitlements"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Configuration.SettingsDescriptionAttribute("SerializableDictionary<Guid, Package> where Guid is PackageID+DigitalDownloadID")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public PackagesMap Packages {
            get {
                return ((PackagesMap)(this["Packages"]));
            }
            set {
                this["Packages"] = value;
            }
        }
        
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public PendingUpdateCallsWrapper PendingUpdateCalls {
            get {
                return ((PendingUpdateCallsWrapper)(this["PendingUpdateCalls"]));
            }
            set {
                this["PendingUpdateCalls"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        public Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl.DownloadListWrapper Downloads {
            get {
                return ((Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl.DownloadListWrapper)(this["Downloads"]));
            }
            set {
                this["Downloads"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public IconsMap LocalIcons {
            get {
                return ((IconsMap)(this["LocalIcons"]));
            }
            set {
                this["LocalIcons"] = value;
            }
        }
        
        /// <summary>
        /// The default is False when no value has been stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool SlowPollingMode {
            get {
                return ((bool)(this["SlowPollingMode"]));
            }
            set {
                this["SlowPollingMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.DateTime LastLogUploadTime {
            get {
                return ((global::System.DateTime)(this["LastLogUploadTime"]));
            }
            set {
                this["LastLogUploadTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        public global::System.DateTime LastPollingTime {
            get {
                return ((global::System.DateTime)(this["LastPollingTime"]));
            }
            set {
                this["LastPollingTime"] = value;
            }
        }

        /// <summary>
        /// The default is 0. RetrieveAppConfig increments it before each upgrade download and
        /// compares it with 10 to decide whether the weekly throttle applies.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int NumUpgradesCompleted {
            get {
                return ((int)(this["NumUpgradesCompleted"]));
            }
            set {
                this["NumUpgradesCompleted"] = value;
            }
        }

        /// <summary>
        /// There is no default attribute. RetrieveAppConfig logs "Never" when this equals
        /// DateTime.MinValue and measures days since it for the 7-day throttle.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.DateTime LastUpgradeTime {
            get {
                return ((global::System.DateTime)(this["LastUpgradeTime"]));
            }
            set {
                this["LastUpgradeTime"] = value;
            }
        }
    }
}
