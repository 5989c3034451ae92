namespace ShoreTelDriver.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowLogWindow {
            get {
                return ((bool)(this["ShowLogWindow"]));
            }
            set {
                this["ShowLogWindow"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ShoreTel")]
        public string ShoreTelCommunicatorProcessName {
            get {
                return ((string)(this["ShoreTelCommunicatorProcessName"]));
            }
            set {
                this["ShoreTelCommunicatorProcessName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("WindowsForms10.Window.8.app.0.3ce0bb8")]
        public string ShoreTelClassName {
            get {
                return ((string)(this["ShoreTelClassName"]));
            }
            set {
                this["ShoreTelClassName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ShoreTel Communicator")]
        public string ShoreTelClassNameToMatch {
            get {
                return ((string)(this["ShoreTelClassNameToMatch"]));
            }
            set {
                this["ShoreTelClassNameToMatch"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TraceOn {
            get {
                return ((bool)(this["TraceOn"]));
            }
            set {
                this["TraceOn"] = value;
            }
        }
    }
}
