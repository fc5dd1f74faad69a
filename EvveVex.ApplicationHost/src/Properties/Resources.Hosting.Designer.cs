namespace EvveVex.ApplicationHost.Properties {
    public partial class Resources {

        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap About_Small_96dpi {
            get {
                object obj = ResourceManager.GetObject("About_Small_96dpi", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The application directory cannot be null or white space..
        /// </summary>
        public static string ApplicationHost_ApplicationDirectoryCannotBeNullOrWhiteSpace {
            get {
                return ResourceManager.GetString("ApplicationHost_ApplicationDirectoryCannotBeNullOrWhiteSpace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The application directory does not exist..
        /// </summary>
        public static string ApplicationHost_ApplicationDirectoryDoesNotExist {
            get {
                return ResourceManager.GetString("ApplicationHost_ApplicationDirectoryDoesNotExist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The application must implement the {0} interface..
        /// </summary>
        public static string ApplicationHost_ApplicationMustImplementHostedApplication {
            get {
                return ResourceManager.GetString("ApplicationHost_ApplicationMustImplementHostedApplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The application name cannot be null or white space..
        /// </summary>
        public static string ApplicationHost_ApplicationNameCannotBeNullOrWhiteSpace {
            get {
                return ResourceManager.GetString("ApplicationHost_ApplicationNameCannotBeNullOrWhiteSpace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An application cannot be started from a non-default application domain..
        /// </summary>
        public static string ApplicationHost_CannotStartApplicationFromNonDefaultDomain {
            get {
                return ResourceManager.GetString("ApplicationHost_CannotStartApplicationFromNonDefaultDomain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The host proxy must be marshal-by-reference..
        /// </summary>
        public static string ApplicationHost_HostProxyMustBeMarshalByRef {
            get {
                return ResourceManager.GetString("ApplicationHost_HostProxyMustBeMarshalByRef", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An application could not be found within the assembly..
        /// </summary>
        public static string ApplicationHost_NoApplicationFound {
            get {
                return ResourceManager.GetString("ApplicationHost_NoApplicationFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;configuration&gt;
        ///  &lt;configSections&gt;
        ///    &lt;section name=&quot;EvveVex&quot; type=&quot;EvveVex.Configuration.EvveVexConfigurationSection, EvveVex.Core&quot; /&gt;
        ///  &lt;/configSections&gt;
        ///  &lt;EvveVex&gt;
        ///    &lt;DataStores&gt;
        ///      &lt;!-- Required - To use a SQL Server data store instead of the default SQLite data store, uncomment this next section --&gt;
        ///      &lt;!--&lt;DataStore default=&quot;true&quot;&gt;
        ///        &lt;EvveVex.DataStore.SqlServer&gt;
        ///          &lt;connectionStrings&gt;
        ///            &lt;connectionString provider=&quot;System.Data.SqlClient&quot; server=&quot;[server]&quot; database=&quot;[database]&quot; trusted=&quot;false&quot; /&gt;
        ///          &lt;/connectionStrings&gt;
        ///        &lt;/EvveVex.D [rest of string was truncated]&quot;;.
        /// </summary>
        public static string EvveVexConfig {
            get {
                return ResourceManager.GetString("EvveVexConfig", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create Data Source.
        /// </summary>
        public static string EvveVexEditor_DataSourceCreateCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_DataSourceCreateCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while creating the data source..
        /// </summary>
        public static string EvveVexEditor_DataSourceCreateError {
            get {
                return ResourceManager.GetString("EvveVexEditor_DataSourceCreateError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Data Source.
        /// </summary>
        public static string EvveVexEditor_DataSourceDeleteCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_DataSourceDeleteCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure that you want to delete data source of type &apos;{1}&apos; in {0}?.
        /// </summary>
        public static string EvveVexEditor_DataSourceDeleteConfirmation {
            get {
                return ResourceManager.GetString("EvveVexEditor_DataSourceDeleteConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while deleting the data source..
        /// </summary>
        public static string EvveVexEditor_DataSourceDeleteError {
            get {
                return ResourceManager.GetString("EvveVexEditor_DataSourceDeleteError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Data Source.
        /// </summary>
        public static string EvveVexEditor_DataSourceEditCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_DataSourceEditCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while editing the data source..
        /// </summary>
        public static string EvveVexEditor_DataSourceEditError {
            get {
                return ResourceManager.GetString("EvveVexEditor_DataSourceEditError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create Event Source.
        /// </summary>
        public static string EvveVexEditor_EventSourceCreateCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_EventSourceCreateCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while creating the event source..
        /// </summary>
        public static string EvveVexEditor_EventSourceCreateError {
            get {
                return ResourceManager.GetString("EvveVexEditor_EventSourceCreateError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Event Source.
        /// </summary>
        public static string EvveVexEditor_EventSourceDeleteCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_EventSourceDeleteCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure that you want to delete event source &apos;{0}&apos; of type &apos;{1}&apos;?.
        /// </summary>
        public static string EvveVexEditor_EventSourceDeleteConfirmation {
            get {
                return ResourceManager.GetString("EvveVexEditor_EventSourceDeleteConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while deleting the event source..
        /// </summary>
        public static string EvveVexEditor_EventSourceDeleteError {
            get {
                return ResourceManager.GetString("EvveVexEditor_EventSourceDeleteError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Event Source.
        /// </summary>
        public static string EvveVexEditor_EventSourceEditCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_EventSourceEditCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while editing the event source..
        /// </summary>
        public static string EvveVexEditor_EventSourceEditError {
            get {
                return ResourceManager.GetString("EvveVexEditor_EventSourceEditError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Initialise Remote Host Connection On {0}.
        /// </summary>
        public static string EvveVexEditor_RemoteHostCreateCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_RemoteHostCreateCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while initialising the EvveVex remote host connection..
        /// </summary>
        public static string EvveVexEditor_RemoteHostCreateError {
            get {
                return ResourceManager.GetString("EvveVexEditor_RemoteHostCreateError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Remote Host.
        /// </summary>
        public static string EvveVexEditor_RemoteHostDeleteCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_RemoteHostDeleteCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure that you want to delete connection to remote host &apos;{0}&apos;?.
        /// </summary>
        public static string EvveVexEditor_RemoteHostDeleteConfirmation {
            get {
                return ResourceManager.GetString("EvveVexEditor_RemoteHostDeleteConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while deleting the remote host configuration..
        /// </summary>
        public static string EvveVexEditor_RemoteHostDeleteError {
            get {
                return ResourceManager.GetString("EvveVexEditor_RemoteHostDeleteError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Remote Host On {0}.
        /// </summary>
        public static string EvveVexEditor_RemoteHostEditCaption {
            get {
                return ResourceManager.GetString("EvveVexEditor_RemoteHostEditCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while editing the EvveVex remote host configuration..
        /// </summary>
        public static string EvveVexEditor_RemoteHostEditError {
            get {
                return ResourceManager.GetString("EvveVexEditor_RemoteHostEditError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Validation Error.
        /// </summary>
        public static string EvveVexHttpConnection_ValidationErrorCaption {
            get {
                return ResourceManager.GetString("EvveVexHttpConnection_ValidationErrorCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This control is only usable in the parent data source&apos;s editor..
        /// </summary>
        public static string DataSourceConfigurationEditor_DesignModeLabelText {
            get {
                return ResourceManager.GetString("DataSourceConfigurationEditor_DesignModeLabelText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Validation Error.
        /// </summary>
        public static string DataSourceCreation_ValidationErrorCaption {
            get {
                return ResourceManager.GetString("DataSourceCreation_ValidationErrorCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid value for parameter &apos;name&apos;{0}{0} -&gt; The name should only contain letters without diacritics (accent marks), numbers, and dots (.)..
        /// </summary>
        public static string HostedApplicationParameters_InvalidName {
            get {
                return ResourceManager.GetString("HostedApplicationParameters_InvalidName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licence has not been defined..
        /// </summary>
        public static string LicenceManager_LicenceHasNotBeenSet {
            get {
                return ResourceManager.GetString("LicenceManager_LicenceHasNotBeenSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licence key has expired (expiry date = {0:F})..
        /// </summary>
        public static string LicenceManager_LicenceKeyHasExpired {
            get {
                return ResourceManager.GetString("LicenceManager_LicenceKeyHasExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licence key is for another machine..
        /// </summary>
        public static string LicenceManager_LicenceKeyIsForAnotherMachine {
            get {
                return ResourceManager.GetString("LicenceManager_LicenceKeyIsForAnotherMachine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licence key is invalid..
        /// </summary>
        public static string LicenceManager_LicenceKeyIsInvalid {
            get {
                return ResourceManager.GetString("LicenceManager_LicenceKeyIsInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;!--
        ///
        /// For information on log4net configuration, see
        ///
        ///   http://logging.apache.org/log4net/release/config-examples.html
        ///
        /// --&gt;
        ///
        /// &lt;log4net threshold=&quot;INFO&quot;&gt;
        ///
        ///  &lt;root&gt;
        ///    &lt;level value=&quot;INFO&quot;/&gt;
        ///    &lt;appender-ref ref=&quot;ColoredConsoleAppender&quot; /&gt;
        ///    &lt;appender-ref ref=&quot;RollingLogFileAppender&quot; /&gt;
        ///  &lt;/root&gt;
        ///
        ///  &lt;logger name=&quot;EvveVex.Server.Utility.RpcWriteCache&quot;&gt;
        ///    &lt;!--&lt;level value=&quot;DEBUG&quot;/&gt;--&gt;
        ///  &lt;/logger&gt;
        ///
        ///  &lt;appender name=&quot;ColoredConsoleAppender&quot; type=&quot;log4net.Appender.ColoredConsol [rest of string was truncated]&quot;;.
        /// </summary>
        public static string Log4NetConfig {
            get {
                return ResourceManager.GetString("Log4NetConfig", resourceCulture);
            }
        }
    }
}
