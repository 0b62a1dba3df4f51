/*
 * Windows service that hosts an ASP.NET Web API self-host server. The constructor builds one
 * configuration from the PROTOCOL and BASEADDRESS app settings, using a transport-secured binding
 * for HTTPS. OnStart creates and opens the server from that configuration, and OnStop closes and
 * disposes it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;
using System.ServiceModel.Channels;

namespace RENTEREL.Host.Service
{
    public partial class RENTERELHostService : ServiceBase
    {
        /// <summary>
        /// Both settings are read when the instance is created, before the constructor body runs,
        /// and are null if the key is absent.
        /// </summary>
        string m_BaseAddress = ConfigurationManager.AppSettings["BASEADDRESS"];
        string m_BaseProtocol = ConfigurationManager.AppSettings["PROTOCOL"];
        HttpSelfHostServer m_Server;
        HttpSelfHostConfiguration m_Config;

        public RENTERELHostService()
        {
            this.InitializeComponent();
            if (m_BaseProtocol != null)
            {
                // ToUpper makes the match case-insensitive, so "https" and "Https" both select the
                // secured configuration.
                if (m_BaseProtocol.ToUpper().Equals("HTTPS"))
                {
                    m_Config = new MyHttpsSelfHostConfiguration(m_BaseProtocol + "://" + m_BaseAddress);
                }
                else
                {
                    m_Config = new HttpSelfHostConfiguration(m_BaseProtocol + "://" + m_BaseAddress);
                }
            }
            else
            {
                m_Config = new HttpSelfHostConfiguration("http://localhost:9000");
            }
            // The [EnableCors] attribute on the controller only takes effect once CORS is enabled
            // on this configuration.
            m_Config.EnableCors();
            // Each pending receive holds a thread-pool thread under Mono; the default (100 per CPU)
            // starves the pool that the device and gateway calls need.
            m_Config.MaxConcurrentRequests = 8;
            // Webapi
            m_Config.Routes.MapHttpRoute("API Default", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional });
        }

        private class MyHttpsSelfHostConfiguration : HttpSelfHostConfiguration
        {
            public MyHttpsSelfHostConfiguration(string baseAddress) : base(baseAddress)
            {
            }

            public MyHttpsSelfHostConfiguration(Uri baseAddress) : base(baseAddress)
            {
            }

            /// <summary>
            /// Setting Transport security before the base class builds its binding parameters makes
            /// the listener serve HTTPS.
            /// </summary>
            protected override BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
            {
                httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
                return base.OnConfigureBinding(httpBinding);
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                this.EventLog.WriteEntry(" ** Base Addess:" + this.m_BaseProtocol + "://" + this.m_BaseAddress);
                this.m_Server = new HttpSelfHostServer(this.m_Config);
                // Waiting here makes an open failure, such as a port already in use, raise an
                // exception inside OnStart.
                this.m_Server.OpenAsync().Wait();
                this.EventLog.WriteEntry("Service Started At:" + this.m_BaseProtocol + "://" + this.m_BaseAddress, EventLogEntryType.Information);
            }
            catch (Exception exc)
            {
                this.EventLog.WriteEntry("Error:" + exc.Message, EventLogEntryType.Error);
                // Rethrowing after logging lets the service control manager see the start fail,
                // instead of a running service with no listener.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                // m_Server is null only if OnStart never reached the line that creates it.
                if (this.m_Server != null)
                {
                    this.m_Server.CloseAsync().Wait();
                    this.m_Server.Dispose();
                }
            }
            catch (Exception exc)
            {
                // Stop errors are logged but not rethrown, so OnStop returns normally.
                this.EventLog.WriteEntry("Error:" + exc.Message, EventLogEntryType.Error);
            }
        }
    }
}
