namespace WelbeTec.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DynaPED Server")]
        public string TLS12ServerName {
            get {
                return ((string)(this["TLS12ServerName"]));
            }
            set {
                this["TLS12ServerName"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("6C57EAB0F9ECC4C0A818F3C464F7B31963F1D39D")]
        public string TLS12ClientCertHashString {
            get {
                return ((string)(this["TLS12ClientCertHashString"]));
            }
            set {
                this["TLS12ClientCertHashString"] = value;
            }
        }
    }
}
