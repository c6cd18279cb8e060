using System;
using System.Windows.Input;

namespace Elderix.ZeroDoc
{
    /// <summary>
    /// The handler of the toolbar button and the application menu entry: opens the DWG Sheet
    /// Stream window.
    /// </summary>
    public sealed class ElderixLaunchCommand : ICommand
    {
        // It can always execute, so there is never a change to announce.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter) { ElderixPlugin.LaunchUi(); }
    }
}
