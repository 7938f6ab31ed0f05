using System.Windows;
using WinMemoryCleaner.DependencyInjection;

namespace WinMemoryCleaner
{
    /// <summary>
    /// Base of the application's windows: binds the view to its view model (the main view model when none is given).
    /// </summary>
    public class BaseView : Window
    {
        public BaseView(object? viewModel, bool isDialog)
        {
            IsDialog = isDialog;
            DataContext = viewModel ?? Container.Resolve<MainViewModel>();
        }

        /// <summary>Dialogs are not shown and hidden together with the main window.</summary>
        public bool IsDialog { get; }

        /// <summary>Re-reads every binding, for instance after the texts have changed.</summary>
        public void Refresh()
        {
            var context = DataContext;
            DataContext = null;
            DataContext = context;
        }
    }
}
