namespace MEPFabricationOpenJob.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MEPFabricationOpenJob.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string: the HTML page of the import log, with the markers
        ///   placeholder-projectName, placeholder-errors and placeholder-warnings.
        /// </summary>
        internal static string FabricationImportLog {
            get {
                return ResourceManager.GetString("FabricationImportLog");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Import Fabrication Job.
        /// </summary>
        internal static string ImportMAJCaption {
            get {
                return ResourceManager.GetString("ImportMAJCaption");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Fabrication Import Log.
        /// </summary>
        internal static string SaveLogFileCaption {
            get {
                return ResourceManager.GetString("SaveLogFileCaption");
            }
        }
    }
}
