using System.Windows;
using System.Windows.Interop;

namespace EvtaRo;

public partial class App : Application
{
    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
    }
}
