/*
 * Backs a certificate tool window with bindable status strings and commands. Each command runs a
 * handler that blanks one status string, calls the matching method on a single CertificateFacade
 * with values from CertificateEnvironment, and stores the returned text. Every setter raises
 * PropertyChanged, so bound controls refresh. The facade is built in the constructor from
 * environment values and the dialog delegates passed in, and its initial values seed every
 * bindable property. State, City, Organization and OrganizationUnit are edited through bindings
 * and read back when a CSR is exported. OnWindowClosing can stop the window from closing while a
 * required CRL has not been imported.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Galdabex.Uranus.Application.DeviceCertificate.Infrastructure;
using Galdabex.Uranus.Application.DeviceCertificate.Settings;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Input;

namespace Galdabex.Uranus.Application.DeviceCertificate.Shell;

internal class MainWindowModel : INotifyPropertyChanged
{
    /// <summary>
    /// The only facade instance, created once in the constructor; every command handler and the
    /// initial property values go through it.
    /// </summary>
    private readonly CertificateFacade m_Certificate;

    /// <summary>
    /// The result and date fields hold whatever text the facade returns for the matching operation;
    /// each handler resets its own field to empty before calling the facade.
    /// </summary>
    private string m_ExportCsrResult;

    private string m_ImportProductCertificateDate;

    private string m_ImportIntermediate2CertificateDate;

    private string m_ImportIntermediate1CertificateDate;

    private string m_ImportCaCertificateDate;

    private string m_ImportCrlDate;

    private string m_State;

    private string m_City;

    private string m_Organization;

    private string m_OrganizationUnit;

    public ICommand ExportCsrCommand { get; set; }

    public ICommand ImportProductCrtCommand { get; set; }

    public ICommand ImportIntermediate2CrtCommand { get; set; }

    public ICommand ImportIntermediate1CrtCommand { get; set; }

    public ICommand ImportCaCrtCommand { get; set; }

    public ICommand ImportCrlCommand { get; set; }

    /// <summary>
    /// Like every settable property here, the setter raises PropertyChanged even when the new value
    /// equals the old one.
    /// </summary>
    public string ExportCsrResult
    {
        get { return m_ExportCsrResult; }
        set
        {
            m_ExportCsrResult = value;
            OnPropertyChanged(nameof(ExportCsrResult));
        }
    }

    public string ImportProductCertificateDate
    {
        get { return m_ImportProductCertificateDate; }
        set
        {
            m_ImportProductCertificateDate = value;
            OnPropertyChanged(nameof(ImportProductCertificateDate));
        }
    }

    public string ImportIntermediate2CertificateDate
    {
        get { return m_ImportIntermediate2CertificateDate; }
        set
        {
            m_ImportIntermediate2CertificateDate = value;
            OnPropertyChanged(nameof(ImportIntermediate2CertificateDate));
        }
    }

    public string ImportIntermediate1CertificateDate
    {
        get { return m_ImportIntermediate1CertificateDate; }
        set
        {
            m_ImportIntermediate1CertificateDate = value;
            OnPropertyChanged(nameof(ImportIntermediate1CertificateDate));
        }
    }

    public string ImportCaCertificateDate
    {
        get { return m_ImportCaCertificateDate; }
        set
        {
            m_ImportCaCertificateDate = value;
            OnPropertyChanged(nameof(ImportCaCertificateDate));
        }
    }

    public string ImportCrlDate
    {
        get { return m_ImportCrlDate; }
        set
        {
            m_ImportCrlDate = value;
            OnPropertyChanged(nameof(ImportCrlDate));
        }
    }

    /// <summary>
    /// Computed on every read and never announced through PropertyChanged, so a binding sees only
    /// the value present when it first reads it.
    /// </summary>
    public string Title => CertificateEnvironment.GetTitle();

    public string State
    {
        get { return m_State; }
        set
        {
            m_State = value;
            OnPropertyChanged(nameof(State));
        }
    }

    public string City
    {
        get { return m_City; }
        set
        {
            m_City = value;
            OnPropertyChanged(nameof(City));
        }
    }

    public string Organization
    {
        get { return m_Organization; }
        set
        {
            m_Organization = value;
            OnPropertyChanged(nameof(Organization));
        }
    }

    public string OrganizationUnit
    {
        get { return m_OrganizationUnit; }
        set
        {
            m_OrganizationUnit = value;
            OnPropertyChanged(nameof(OrganizationUnit));
        }
    }

    /// <summary>
    /// In OnWindowClosing a true result lets the window close and false cancels the close.
    /// </summary>
    public delegate bool ShowYesNoDialogDelegate(string title, string message);

    /// <summary>
    /// Public multicast field combined with +=; if several handlers are attached, only the last
    /// handler's return value reaches OnWindowClosing.
    /// </summary>
    public ShowYesNoDialogDelegate ShowYesNoDialogCallback;

    public MainWindowModel(
        CertificateFacade.ShowOkDialogDelegate okDialog,
        CertificateFacade.ShowOpenFileDialogDelegate openFileDialog,
        CertificateFacade.ShowSaveFileDialogDelegate saveFileDialog,
        ShowYesNoDialogDelegate yesNoDialog)
    {
        // All six commands report CanExecute as true, so the bound controls are never disabled by
        // the commands themselves.
        ExportCsrCommand = new DelegateCommand
        {
            CanExecuteFunc = () => true,
            CommandAction = OnUiExportPreCertificat
        };

        ImportProductCrtCommand = new DelegateCommand
        {
            CanExecuteFunc = () => true,
            CommandAction = OnUiImportProductCertificate
        };

        ImportIntermediate2CrtCommand = new DelegateCommand
        {
            CanExecuteFunc = () => true,
            CommandAction = OnUiImportIntermediate2Certificate
        };

        ImportIntermediate1CrtCommand = new DelegateCommand
        {
            CanExecuteFunc = () => true,
            CommandAction = OnUiImportIntermediate1Certificate
        };

        ImportCaCrtCommand = new DelegateCommand
        {
            CanExecuteFunc = () => true,
            CommandAction = OnUiImportCaCertificate
        };

        ImportCrlCommand = new DelegateCommand
        {
            CanExecuteFunc = () => true,
            CommandAction = OnUiImportCrl
        };
        // Combining with a null field simply stores the delegate; a null yesNoDialog leaves the
        // field null, and closing then proceeds without asking.
        ShowYesNoDialogCallback += yesNoDialog;

        // Must run before the assignments below, which read their starting values from this
        // facade.
        m_Certificate = new CertificateFacade(
            CertificateEnvironment.GetCommonName(),
            CertificateEnvironment.GetCurrentUser(),
            CertificateEnvironment.GetLocalMachine(),
            okDialog,
            openFileDialog,
            saveFileDialog);

        // No handler can be subscribed while the constructor runs, so these PropertyChanged raises
        // reach nobody; bindings pick the values up when they first read them.
        ExportCsrResult = m_Certificate.ExportCsrResult;
        ImportProductCertificateDate = m_Certificate.ImportProductCertificateDate;
        ImportIntermediate2CertificateDate = m_Certificate.ImportIntermediate2CertificateDate;
        ImportIntermediate1CertificateDate = m_Certificate.ImportIntermediate1CertificateDate;
        ImportCaCertificateDate = m_Certificate.ImportCaCertificateDate;
        ImportCrlDate = m_Certificate.ImportCrlDate;
        State = m_Certificate.State;
        City = m_Certificate.City;
        Organization = m_Certificate.Organization;
        OrganizationUnit = m_Certificate.OrganizationUnit;
    }

    private void OnUiExportPreCertificat()
    {
        // Cleared first so that if the facade call throws, the window shows an empty result
        // instead of the previous export's text.
        ExportCsrResult = string.Empty;

        string commonName = CertificateEnvironment.GetCommonName();
        // When enabled, the machine name is appended with an underscore, for example "Device" on
        // machine "PC01" becomes "Device_PC01".
        if (CertificateEnvironment.GetAddMachineName())
        {
            commonName += "_" + System.Environment.MachineName;
        }

        // State, City, Organization and OrganizationUnit are passed as currently edited in the
        // window, not as originally loaded from the facade.
        ExportCsrResult = m_Certificate.ExportPreCertificat(commonName,
            CertificateEnvironment.GetKeyAlgorithm(),
            CertificateEnvironment.GetKeyLength(),
            CertificateEnvironment.GetUsage(),
            CertificateEnvironment.GetExtendedUsage(),
            CertificateEnvironment.GetAltNames(),
            CertificateEnvironment.GetAddSynchroDns(),
            State,
            City,
            Organization,
            OrganizationUnit);
    }

    private void OnUiImportProductCertificate()
    {
        ImportProductCertificateDate = string.Empty;
        // Builds the name the same way as OnUiExportPreCertificat, so export and import use the
        // same name for a given machine and settings.
        string commonName = CertificateEnvironment.GetCommonName();
        if (CertificateEnvironment.GetAddMachineName())
        {
            commonName += "_" + System.Environment.MachineName;
        }
        ImportProductCertificateDate = m_Certificate.ImportProductCertificate(commonName,
                CertificateEnvironment.GetCurrentUser(),
                CertificateEnvironment.GetLocalMachine(),
                CertificateEnvironment.GetExportable(),
                CertificateEnvironment.GetRegisterIis(),
                CertificateEnvironment.GetIisPort(),
                CertificateEnvironment.GetServiceGroups());
    }

    private void OnUiImportIntermediate2Certificate()
    {
        ImportIntermediate2CertificateDate = string.Empty;
        // The intermediate and CA imports take only the store selection values and no common name.
        ImportIntermediate2CertificateDate = m_Certificate.ImportIntermediate2Certificate(
                CertificateEnvironment.GetCurrentUser(),
                CertificateEnvironment.GetLocalMachine());
    }

    private void OnUiImportIntermediate1Certificate()
    {
        ImportIntermediate1CertificateDate = string.Empty;
        ImportIntermediate1CertificateDate = m_Certificate.ImportIntermediate1Certificate(
                CertificateEnvironment.GetCurrentUser(),
                CertificateEnvironment.GetLocalMachine());
    }

    private void OnUiImportCaCertificate()
    {
        ImportCaCertificateDate = string.Empty;
        ImportCaCertificateDate = m_Certificate.ImportCaCertificate(CertificateEnvironment.GetCurrentUser(),
                CertificateEnvironment.GetLocalMachine());
    }

    private void OnUiImportCrl()
    {
        ImportCrlDate = string.Empty;
        // Unlike the export and product import, the CRL import uses the common name without the
        // machine-name suffix.
        ImportCrlDate = m_Certificate.ImportCrl(CertificateEnvironment.GetCommonName(),
            CertificateEnvironment.GetCurrentUser(),
            CertificateEnvironment.GetLocalMachine());
    }

    public void OnWindowClosing(object sender, CancelEventArgs e)
    {
        // Only when the CRL is configured as mandatory does closing get checked at all.
        if (CertificateEnvironment.GetCrlMandatory())
        {
            // Null or empty counts as not imported, which includes an import that threw or
            // returned empty text, since OnUiImportCrl clears the value first.
            if (string.IsNullOrEmpty(ImportCrlDate))
            {
                // Defaults to true so that, with no callback attached, the window closes without a
                // prompt.
                var dialogResult = true;

                if (ShowYesNoDialogCallback != null)
                {
                    dialogResult = ShowYesNoDialogCallback(Properties.Resources.CertificateToolWindow_ShowRevocationDialog_Title,
                        Properties.Resources.CertificateToolWindow_ShowRevocationDialog_Message);
                }

                // A false answer sets e.Cancel and keeps the window open, so the user can still
                // import the CRL.
                if (!dialogResult)
                {
                    e.Cancel = true;
                }
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// A null name means that all properties changed, under the usual INotifyPropertyChanged
    /// convention.
    /// </summary>
    protected void OnPropertyChanged(string propertyName = null)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

}
