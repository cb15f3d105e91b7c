namespace Welletec.AU.DiagnosticNotificationPlugin.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Welletec.AU.DiagnosticNotificationPlugin.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string Dialog_Agreement {
            get {
                return ResourceManager.GetString("Dialog_Agreement", resourceCulture);
            }
        }
        
        public static string Dialog_BackButton {
            get {
                return ResourceManager.GetString("Dialog_BackButton", resourceCulture);
            }
        }
        
        public static string Dialog_Close {
            get {
                return ResourceManager.GetString("Dialog_Close", resourceCulture);
            }
        }
        
        public static string Dialog_DetailsButton {
            get {
                return ResourceManager.GetString("Dialog_DetailsButton", resourceCulture);
            }
        }

        public static string Dialog_DoNotSend {
            get {
                return ResourceManager.GetString("Dialog_DoNotSend", resourceCulture);
            }
        }
        
        public static string Dialog_FailureBegin {
            get {
                return ResourceManager.GetString("Dialog_FailureBegin", resourceCulture);
            }
        }
        
        public static string Dialog_FailureEnd {
            get {
                return ResourceManager.GetString("Dialog_FailureEnd", resourceCulture);
            }
        }
        
        public static string Dialog_FalureText {
            get {
                return ResourceManager.GetString("Dialog_FalureText", resourceCulture);
            }
        }
        
        public static string Dialog_InformationTerms {
            get {
                return ResourceManager.GetString("Dialog_InformationTerms", resourceCulture);
            }
        }
        
        public static string Dialog_Question {
            get {
                return ResourceManager.GetString("Dialog_Question", resourceCulture);
            }
        }
        
        public static string Dialog_ReportInformation {
            get {
                return ResourceManager.GetString("Dialog_ReportInformation", resourceCulture);
            }
        }
        
        public static string Dialog_ReportInformation_Applications {
            get {
                return ResourceManager.GetString("Dialog_ReportInformation_Applications", resourceCulture);
            }
        }
        
        public static string Dialog_ReportInformation_Configuration {
            get {
                return ResourceManager.GetString("Dialog_ReportInformation_Configuration", resourceCulture);
            }
        }
        
        public static string Dialog_ReportInformation_EventsJournal {
            get {
                return ResourceManager.GetString("Dialog_ReportInformation_EventsJournal", resourceCulture);
            }
        }
        
        public static string Dialog_ReportInformation_Snapshots {
            get {
                return ResourceManager.GetString("Dialog_ReportInformation_Snapshots", resourceCulture);
            }
        }
        
        public static string Dialog_Send {
            get {
                return ResourceManager.GetString("Dialog_Send", resourceCulture);
            }
        }
        
        public static string Dialog_SuccessText {
            get {
                return ResourceManager.GetString("Dialog_SuccessText", resourceCulture);
            }
        }
        
        public static string Dialog_UtilHeader {
            get {
                return ResourceManager.GetString("Dialog_UtilHeader", resourceCulture);
            }
        }
        
        public static string Dialog_UtilTitle {
            get {
                return ResourceManager.GetString("Dialog_UtilTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованный ресурс типа System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap FolderOpened {
            get {
                object obj = ResourceManager.GetObject("FolderOpened", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
