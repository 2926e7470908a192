using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Windows;

namespace Galdabex.Uranus.Application.DeviceCertificate.Shell;

public partial class App : System.Windows.Application
{
}
