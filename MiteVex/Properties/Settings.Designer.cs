namespace MiteVex.Properties
{


    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.5.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public Settings()
        {
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LaunchCommandWorkingDirectory
        {
            get
            {
                return ((string)(this["LaunchCommandWorkingDirectory"]));
            }
            set
            {
                this["LaunchCommandWorkingDirectory"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LaunchCommandAtStartup
        {
            get
            {
                return ((bool)(this["LaunchCommandAtStartup"]));
            }
            set
            {
                this["LaunchCommandAtStartup"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("c:\\Python27\\Python.exe track.py")]
        public string LaunchProgramWithOptions
        {
            get
            {
                return ((string)(this["LaunchProgramWithOptions"]));
            }
            set
            {
                this["LaunchProgramWithOptions"] = value;
            }
        }


        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e)
        {
        }

        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e)
        {
        }


        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
    }
}
