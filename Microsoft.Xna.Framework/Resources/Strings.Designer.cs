namespace Microsoft.Xna.Framework.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Microsoft.Xna.Framework.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AlreadyHaveProfile {
            get {
                return ResourceManager.GetString("AlreadyHaveProfile", resourceCulture);
            }
        }
        
        internal static string AlreadySignedIn {
            get {
                return ResourceManager.GetString("AlreadySignedIn", resourceCulture);
            }
        }
        
        internal static string FailedToCreate {
            get {
                return ResourceManager.GetString("FailedToCreate", resourceCulture);
            }
        }
        
        internal static string GuideMessage_CheckInternetConnection {
            get {
                return ResourceManager.GetString("GuideMessage_CheckInternetConnection", resourceCulture);
            }
        }
        
        internal static string GuideMessage_DeleteGamerFailed {
            get {
                return ResourceManager.GetString("GuideMessage_DeleteGamerFailed", resourceCulture);
            }
        }
        
        internal static string GuideMessage_DeleteGamerFailedMsg {
            get {
                return ResourceManager.GetString("GuideMessage_DeleteGamerFailedMsg", resourceCulture);
            }
        }
        
        internal static string GuideMessage_FailedToConnect {
            get {
                return ResourceManager.GetString("GuideMessage_FailedToConnect", resourceCulture);
            }
        }
        
        internal static string GuideMessage_FailedToSignIn {
            get {
                return ResourceManager.GetString("GuideMessage_FailedToSignIn", resourceCulture);
            }
        }
        
        internal static string GuideMessage_GamerCacheReadFailed {
            get {
                return ResourceManager.GetString("GuideMessage_GamerCacheReadFailed", resourceCulture);
            }
        }
        
        internal static string GuideMessage_GamerCacheWriteFailed {
            get {
                return ResourceManager.GetString("GuideMessage_GamerCacheWriteFailed", resourceCulture);
            }
        }
        
        internal static string GuideMessage_MigrationFailed {
            get {
                return ResourceManager.GetString("GuideMessage_MigrationFailed", resourceCulture);
            }
        }
        
        internal static string GuideMessage_MigrationFailedTitle {
            get {
                return ResourceManager.GetString("GuideMessage_MigrationFailedTitle", resourceCulture);
            }
        }
        
        internal static string GuideNotify_PlayersDisconnected {
            get {
                return ResourceManager.GetString("GuideNotify_PlayersDisconnected", resourceCulture);
            }
        }

        internal static string GuideNotify_PlayerSignedIn {
            get {
                return ResourceManager.GetString("GuideNotify_PlayerSignedIn", resourceCulture);
            }
        }
        
        internal static string GuideNotify_PlayerSignedOut {
            get {
                return ResourceManager.GetString("GuideNotify_PlayerSignedOut", resourceCulture);
            }
        }
        
        internal static string GuideNotify_PlayersJoined {
            get {
                return ResourceManager.GetString("GuideNotify_PlayersJoined", resourceCulture);
            }
        }
        
        internal static string GuideNotify_ServerDisconnected {
            get {
                return ResourceManager.GetString("GuideNotify_ServerDisconnected", resourceCulture);
            }
        }
        
        internal static string NetworkDown {
            get {
                return ResourceManager.GetString("NetworkDown", resourceCulture);
            }
        }
    }
}
