using SelecteurDeMode.Properties;
using Galdabex.Lansario.Application.Kernel.Kernel.Service;
using System;
using System.ServiceModel;
using System.ServiceProcess;
using System.Windows;

namespace SelecteurDeMode
{
    public partial class App : IDisposable
    {
        /// <summary>
        /// The name is shared across processes, so a second launch finds the mutex already held and
        /// IsRunning returns true.
        /// </summary>
        private SingleInstanceApp m_App = new SingleInstanceApp("{STASelecteurDeMode}");

        private Hardcodet.Wpf.TaskbarNotification.TaskbarIcon notifyIcon;


        private bool m_Disposed = false;

        private IServiceInteraction m_ServiceInteraction;
        
        /// <summary>
        /// Evèvenement lancé au max méthode OnStartup de Application.
        /// <see cref="Application"/>
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // When no other instance holds the mutex, this call takes it. It is kept until OnExit
            // disposes m_App on this same UI thread.
            if (m_App.IsRunning())
            {
                // Si le programme est déjà lancé, on peut quitter sur la même instance
                Shutdown();
            }

            notifyIcon = (Hardcodet.Wpf.TaskbarNotification.TaskbarIcon)FindResource("NotifyIcon");
            // The view model is the icon's DataContext. If it is missing or of another type, no
            // polling starts and no channel is handed over.
            NotifyIconViewModel notifyIconModel = notifyIcon?.DataContext as NotifyIconViewModel;
            if (notifyIconModel != null)
            {
                notifyIconModel.StartVerification();
            }

            BasicHttpBinding binding = new BasicHttpBinding();

            string _adress = string.Format("http://localhost:8734/{0}.{1}", "Galdabex.Lansario.Application.Kernel", "Kernel.NTService.ServiceInteraction");

            EndpointAddress address = new EndpointAddress(_adress);

            ChannelFactory<IServiceInteraction> channelFactory = new ChannelFactory<IServiceInteraction>(binding, address);
            // Creating the channel does not contact the service. An unreachable service shows up
            // only as an exception on the first call.
            m_ServiceInteraction = channelFactory.CreateChannel();
            if (notifyIconModel != null)
            {
                notifyIconModel.m_ServiceInteraction = m_ServiceInteraction;
            }

        }



        /// <summary>
        /// Evenement lancé avant la méthode OnExit.
        /// <see cref="Application"/>
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            notifyIcon.Dispose(); //the icon would clean up automatically, but this is cleaner
            if (m_App != null)
            {
                // Releasing the mutex here is what lets a later launch start a new instance.
                m_App.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Fonction Disposable
        /// <see cref="IDisposable"/>
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    m_App.Dispose();
                }
            }

            m_Disposed = true;
        }

        /// <summary>
        /// Fonction Disposable
        /// <see cref="IDisposable"/>
        /// </summary>
        public void Dispose()
        {
           Dispose(true);
           GC.SuppressFinalize(this);
        }
    }
}
