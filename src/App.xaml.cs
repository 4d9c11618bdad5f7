/*
 * WPF application class whose exit override only hands off to the base Application.
 */
using System.Windows;

namespace EvtaRo;

public partial class App : Application
{
    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
    }
}
