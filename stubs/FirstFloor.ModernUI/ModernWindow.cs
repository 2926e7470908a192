// Compile-only stand-in for FirstFloor.ModernUI.Windows.Controls.ModernWindow (Modern UI for WPF):
// a plain WPF window, the base class of 026's windows. WPF does not run under Mono.
using System.Windows;

namespace FirstFloor.ModernUI.Windows.Controls
{
    public class ModernWindow : Window
    {
    }
}
