namespace Torritix.ClientFulfillmentService
{
    using System;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.5.0.0")]
    internal sealed class State : global::System.Configuration.ApplicationSettingsBase {
        
        private static State defaultInstance = ((State)(global::System.Configuration.SettingsBase.Synchronized(new State())));
        
        /// <summary>
        /// Constructor
        /// </summary>
        public State() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
        
        // .NET's SettingsBase.Save takes the Synchronized lock; Mono's ApplicationSettingsBase.Save does not,
        // and two threads saving at once truncate each other's user.config there.
        public override void Save() {
            lock (this) {
                base.Save();
            }
        }
        
        public static State Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public EntitlementListWrapper Entitlements {
            get {
                return ((EntitlementListWrapper)(this["Entitlements"]));
            }
            set {
                this["Entitlements"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Configuration.SettingsDescription("SerializableDictionary<Guid, Package> where Guid is PackageID+DigitalDownloadID")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public PackagesMap Packages {
            get {
                return ((PackagesMap)(this["Packages"]));
            }
            set {
                this["Packages"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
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
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Torritix.ClientFulfillmentService.DownloadManagerImpl.DownloadListWrapper Downloads {
            get {
                return ((global::Torritix.ClientFulfillmentService.DownloadManagerImpl.DownloadListWrapper)(this["Downloads"]));
            }
            set {
                this["Downloads"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Torritix.ClientFulfillmentService.IconsMap LocalIcons {
            get {
                return ((global::Torritix.ClientFulfillmentService.IconsMap)(this["LocalIcons"]));
            }
            set {
                this["LocalIcons"] = value;
            }
        }
        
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
        public System.DateTime LastLogUploadTime {
            get {
                return ((global::System.DateTime)(this["LastLogUploadTime"]));
            }
            set {
                this["LastLogUploadTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(UserlessSettingsProvider))]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public System.DateTime LastPollingTime {
            get {
                return ((global::System.DateTime)(this["LastPollingTime"]));
            }
            set {
                this["LastPollingTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int NumUpgradesCompleted {
            get {
                return ((int)(this["NumUpgradesCompleted"]));
            }
            set {
                this["NumUpgradesCompleted"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public System.DateTime LastUpgradeTime
        {
            get
            {
                if (this["LastUpgradeTime"] == null)
                    return DateTime.MinValue;
                else
                    return ((global::System.DateTime)(this["LastUpgradeTime"]));
            }
            set
            {
                this["LastUpgradeTime"] = value;
            }
        }
    }
}
