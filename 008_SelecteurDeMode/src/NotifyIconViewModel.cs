using SelecteurDeMode.Properties;
using Galdabex.Lansario.Application.Kernel.Kernel.Service;
using Galdabex.Lansario.Kernel.Business;
using Galdabex.Uranus.Application.DeviceCertificate.Shell;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using Application = System.Windows.Application;


namespace SelecteurDeMode
{


    /// <summary>
    /// Classe NotifyIconViewModel, Model de présenation pour Notify Icon
    /// <see cref="INotifyPropertyChanged"/>
    /// </summary>
    public class NotifyIconViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Le nom du service doit être le même que le nom du service à lancer.
        /// </summary>
        const string SERVICENAME = " STAKernelNTService";

        const string WATCHDOGNAME = " STAWatchdogService";

        /// <summary>
        /// Polling interval in milliseconds. Each tick runs one UpdateIcon on the UI dispatcher.
        /// </summary>
        const int TIMELOOPKRNELVERIFICATION = 500;

        private string m_date;
        private string m_plNumber;
        private string m_dlNumber;
        private string m_ConfigurationOption;
        private bool isLoadingThreadServiceAlive = false;

        private bool isStopTheadServiceAlive = false;

        public IServiceInteraction m_ServiceInteraction;

        private string _SelectedIcon;

        private Thread m_UpdateIconThread = null;

        string m_version = "1.20.10";

        string m_versionBeta = "1.20.10.2";

        private bool m_NeedVerification = true;


        public string SelectedIcon
        {
            // Until the first poll completes, the tray shows the inactive icon.
            get { return _SelectedIcon ?? "/Inactive.ico"; }

            set
            {
                _SelectedIcon = value;
                RaisePropertyChanged("SelectedIcon");
            }
        }


        /// <summary>
        /// Evenement propertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fonction servant a déclenché l'évènement PropertyChanged
        /// </summary>
        /// <param name="prop">le nom de la propriété</param>
        public void RaisePropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public void StartVerification()
        {
            // Only one polling thread is created per view model. Later calls do nothing.
            if (m_UpdateIconThread == null)
            {
                m_UpdateIconThread = new Thread(() => MainUpdateIcon());
                m_NeedVerification = true;
                m_UpdateIconThread.Name = "ModeSelectorThread";
                m_UpdateIconThread.Start();
            }
        }

        private void MainUpdateIcon()
        {
            while (m_NeedVerification)
            {
                EnumWorkerState state = GetKernelState();
                if (System.Windows.Application.Current.Dispatcher != null)
                {
                    // The state is read on this thread. ApplicationIdle lets the icon update run
                    // only when the UI thread has no higher-priority work. SelectedIcon is then set
                    // on the UI thread, where the binding expects it.
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => UpdateIcon(state)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }


                Thread.Sleep(TIMELOOPKRNELVERIFICATION);
            }
        }

        private EnumWorkerState GetKernelState()
        {
            try
            {
                // Running asks the kernel over WCF. Stopped and StopPending give ERROR,
                // StartPending gives INIT, and the paused and continue states give STOPPED. Any
                // exception gives ERROR, including a missing service, a missing config key or an
                // unreachable endpoint.
                switch (getServiceStatus())
                {
                    case ServiceControllerStatus.Running:
                        return m_ServiceInteraction.GetKernelState();

                    case ServiceControllerStatus.Stopped:
                        return EnumWorkerState.ERROR;

                    case ServiceControllerStatus.StartPending:
                        return EnumWorkerState.INIT;

                    case ServiceControllerStatus.StopPending:
                        return EnumWorkerState.ERROR;

                        default: return EnumWorkerState.STOPPED;

                }
            }
            catch (Exception)
            {
                return EnumWorkerState.ERROR;
            }
        }
              

        private void UpdateIcon(EnumWorkerState state)
        {
            // INIT and STOPPING share the busy icon. Any state not listed shows inactive.
            switch (state)
            {
                case EnumWorkerState.RUNNING:
                    SelectedIcon = "/Active.ico";
                    break;

                case EnumWorkerState.INIT:
                case EnumWorkerState.STOPPING:
                    SelectedIcon = "/Busy.ico";
                    break;

                case EnumWorkerState.ERROR:
                    SelectedIcon = "/Error.ico";
                    break;

                default:
                    SelectedIcon = "/Inactive.ico";
                    break;
            }
        }

        private void startThreadService()
        {
            // The flag keeps a second start from being launched while one is still running. The
            // chained delegate clears it.
            if (isLoadingThreadServiceAlive)
                return;

            isLoadingThreadServiceAlive = true;

            // The combined delegate runs startService and then the reset. startService catches
            // every exception, so the flag is always cleared.
            Thread thread = new Thread(new ThreadStart(startService) + delegate
            {
                isLoadingThreadServiceAlive = false;
            });

            thread.Start();
        }

        private void stopThreadService()
        {
            if (isStopTheadServiceAlive)
                return;

            isStopTheadServiceAlive = true;

            // Same pattern as startThreadService. stopService swallows exceptions, so the reset
            // always runs.
            Thread thread = new Thread(new ThreadStart(stopService) + delegate
            {
                isStopTheadServiceAlive = false;
            });

            thread.Start();
        }

        private bool isWindowsServiceLaunched()
        {
            bool isAlive;
            isAlive = getServiceStatus() == ServiceControllerStatus.Running;

            return isAlive;
        }

        private ServiceControllerStatus getServiceStatus()
        {
            // The name comes from the "serviceName" app setting on every call. The constants above
            // are not used.
            ServiceController myService = new ServiceController(GetServiceName());
            return myService.Status;
        }

        private void stopService()
        {

            try
            {
                m_ServiceInteraction.Stop();
            }
            catch (Exception)
            {

            }

        }

        private void startService()
        {
            try
            {
                // If the Windows service is already running, only the kernel inside it is started
                // over WCF. Otherwise the service itself is started with the argument "systray".
                if (isWindowsServiceLaunched())
                    m_ServiceInteraction.Start();
                else
                {
                    ServiceController myService = new ServiceController(GetServiceName());

                    if (myService != null && myService.Status != ServiceControllerStatus.Running)
                    {
                        myService.Start(new string[] { "systray" });
                    }

                    ServiceController watchdogService = new ServiceController(GetWatchDogName());

                    // The watchdog is started after the main service.
                    if (watchdogService != null && watchdogService.Status != ServiceControllerStatus.Running)
                    {
                        watchdogService.Start();
                        // The wait happens only when the watchdog had to be started. A timeout
                        // after 60 seconds throws, and the catch below swallows it.
                        myService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0,0,60));
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        private bool isBusy()
        {
            return GetKernelState() == EnumWorkerState.INIT ||
                   GetKernelState() == EnumWorkerState.STOPPING;
        }
        private bool starKernelCanExecute()
        {
            // MainWindow is non-null while the About window is shown, which disables the command.
            // Start also requires admin rights, no start in flight, no INIT or STOPPING state, and
            // a kernel that is not already running.
            return Application.Current.MainWindow == null 
                && IsAdministrator()
                && !isLoadingThreadServiceAlive
                && !isBusy()
                && GetKernelState() != EnumWorkerState.RUNNING;
        }

        public ICommand StartKernel
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => starKernelCanExecute(),
                    CommandAction = () =>
                    {
                        startThreadService();
                    }
                };
            }
        }

        public ICommand StopKernel
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => stopKernelCanExecute(),
                    CommandAction = () =>
                    {
                        stopThreadService();
                    }
                };
            }
        }

        private bool stopKernelCanExecute()
        {
            // ERROR also covers a stopped or stopping Windows service, so Stop stays disabled in
            // those cases.
            return Application.Current.MainWindow == null
                && IsAdministrator()
                && !isStopTheadServiceAlive
                && !isBusy()
                && GetKernelState() != EnumWorkerState.ERROR;
        }

        private bool IsAdministrator()
        {
            bool b = false;
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                // Save a reference to the role claims so that we don't have to get the collection every time.
                var userClaims = new System.Collections.Generic.List<System.Security.Claims.Claim>(principal.UserClaims);

                // Search for the role admin. This works no matter what language the client is running.
                var claim = userClaims.Find(p => p.Value.Equals("S-1-5-32-544"));
                if (claim != null)
                {
                    b = true;
                }
            }
            else
            {
                b = false;
            }

            return b;
        }

        private string GetServiceName()
        {
            // The path is built from the executing assembly's directory and the AppDomain friendly
            // name, e.g. C:\App\ + STASelecteurDeMode.exe + ".config". A missing key throws when
            // Value is read.
            string exeConfig = AppDomain.CurrentDomain.FriendlyName + ".config";
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = path + exeConfig;
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);


            return config.AppSettings.Settings["serviceName"].Value;
        }

        private string GetWatchDogName()
        {
            string exeConfig = AppDomain.CurrentDomain.FriendlyName + ".config";
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = path + exeConfig;
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            return config.AppSettings.Settings["WatchdogName"].Value;
        }


        private string KernelBetaVersion()
        {
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            return myFileVersionInfo.FileVersion;
        }

        private string KernelVersion()
        {
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            return myFileVersionInfo.FileMajorPart + "." + myFileVersionInfo.FileMinorPart + "." + myFileVersionInfo.FileBuildPart;
        }

        public ICommand About
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => Application.Current.MainWindow == null 
                                        && getServiceStatus() == ServiceControllerStatus.Running,
                    CommandAction = () =>
                    {
                        showAboutWindow();
                    }
                };
            }
        }

        private void showAboutWindow()
        {
 
                m_version = KernelVersion();
                m_versionBeta = KernelBetaVersion();

            // These are synchronous WCF calls made on the UI thread before the window exists. A
            // failure prevents the window from opening.
            m_date = m_ServiceInteraction.GetExpiryDate();
            m_plNumber = m_ServiceInteraction.GetMaxPLNumber();
            m_dlNumber = m_ServiceInteraction.GetMaxDLNumer();
            // Assigning MainWindow below disables Start, Stop and About, since each of them
            // requires MainWindow to be null.
            m_ConfigurationOption = m_ServiceInteraction.GetConfigurationOption();

            // Show About Window
            Application.Current.MainWindow = new MainWindow(m_version, m_versionBeta, Resources.SelecteurDeMode_ApplicationName, Resources.SelecteurDeMode_Copyright, m_date, m_plNumber, m_dlNumber, m_ConfigurationOption);
            Application.Current.MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Activate();
        }


    }
}
