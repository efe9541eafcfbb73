/*
 * Hosts the logging service as a Windows service built on SimpleServiceBase. Init allows TLS 1.0
 * to 1.2, builds one settings object from the GallerelConfigDatabase connection string and creates
 * two cores that share it. OnStart just runs Init, and OnStop stops the first core and then the
 * second. Init must have run before OnStop, since only Init assigns the cores.
 */
using System;
using System.ServiceProcess;
using VALRITO.Libraries.Service;

namespace Gallerel.Service.LoggingServiceHost
{
    public class LoggingServiceHost : SimpleServiceBase
    {
	Gallerel.Service.LoggingService.Core c;

	Gallerel.Service.LoggingService.BizTalk.Core cb;

	/// <summary>
	/// Settings
	/// </summary>
	private VALRITO.Libraries.Service.Contracts.IServiceSettings settings;

	private System.ComponentModel.IContainer components = null;

        public LoggingServiceHost():base("Gallerel Logging Service")
        {
            InitializeComponent();
        }

        public override void Init()
        {
            // The flags are OR-ed, so TLS 1.0, 1.1 and 1.2 are all allowed for the whole process,
            // and this is set before either core is built.
            System.Net.ServicePointManager.SecurityProtocol =
	      System.Net.SecurityProtocolType.Tls |
	      System.Net.SecurityProtocolType.Tls11 |
	      System.Net.SecurityProtocolType.Tls12;

	    // Each Init draws fresh GUIDs, so every start gets cache keys unlike those of any earlier
	    // start.
	    this.settings = new Gallerel.Service.LoggingService.Models.ExtendedServiceSettings()
	    {
		ServiceName = "Gallerel Logging Service",
		ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString,
		EnableDebugOutput = true,
		DefaultCacheTime = 5,
		CacheKey_SearchFieldsInMessageTypes_ActiveDatabase = Guid.NewGuid().ToString(),
		CacheKey_SearchFieldsInMessageTypes_ArchiveDatabase = Guid.NewGuid().ToString(),
	    };

	    // Both cores receive the same settings field by ref, so they share one settings object.
	    c = new Gallerel.Service.LoggingService.Core(ref settings);
	    cb = new Gallerel.Service.LoggingService.BizTalk.Core(ref settings);
        }

        protected override void OnStart(string[] args)
        {
            Init();
        }

        protected override void OnStop()
        {
            c.Stop();
            cb.Stop();
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

	#endregion

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
	    if (disposing && (components != null))
	    {
		components.Dispose();
	    }
	    base.Dispose(disposing);
	}
    }
}
