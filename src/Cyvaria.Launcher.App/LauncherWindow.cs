using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Cyvaria.Launcher.App.Composition;
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Configuration;
using Cyvaria.Launcher.Presentation.Updates;

namespace Cyvaria.Launcher.App;

/// <summary>The launcher window, built in code and bound to the update view model.</summary>
internal sealed class LauncherWindow : Window
{
    private readonly LauncherCompositionRoot _root;
    private readonly UpdateViewModel _viewModel;
    private readonly TextBlock _launchError = new() { TextWrapping = TextWrapping.Wrap };
    private bool _shutDown;

    public LauncherWindow(LauncherCompositionRoot root)
    {
        _root = root;
        // The view model marshals its state changes through this window's dispatcher.
        _viewModel = new UpdateViewModel(new WpfUpdateUiDispatcher(Dispatcher), root.UpdateOrchestrator, root.LaunchAuthorizationPolicy);
        Title = root.Options.ProductName;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        DataContext = _viewModel;

        StackPanel panel = new() { Margin = new Thickness(16) };
        panel.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(UpdateViewModel.StatusText)));
        panel.Children.Add(Bound(new ProgressBar { Height = 10, Margin = new Thickness(0, 8, 0, 4) }, ProgressBar.ValueProperty, nameof(UpdateViewModel.ProgressPercent)));
        panel.Children.Add(Bound(new TextBlock(), TextBlock.TextProperty, nameof(UpdateViewModel.ProgressDetail)));
        panel.Children.Add(Bound(new TextBlock(), TextBlock.TextProperty, nameof(UpdateViewModel.ErrorCodeText)));
        panel.Children.Add(_launchError);

        WrapPanel buttons = new() { Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(Button("Check for updates", nameof(UpdateViewModel.CanCheckForUpdates), async () => await _viewModel.CheckForUpdatesAsync()));
        buttons.Children.Add(Button("Install update", nameof(UpdateViewModel.HasPendingUpdate), async () => await _viewModel.ApplyPendingUpdateAsync()));
        buttons.Children.Add(Button("Repair", nameof(UpdateViewModel.IsRecoveryPending), async () => await _viewModel.RecoverAsync()));
        buttons.Children.Add(Button("Cancel", nameof(UpdateViewModel.CanCancel), () => _viewModel.Cancel()));
        buttons.Children.Add(Button("Play", nameof(UpdateViewModel.CanLaunchClient), Play));
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>
    /// This is async void. The first close is cancelled, the view model is shut down and the root
    /// disposed, and then Close runs again; _shutDown lets that second call through.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_shutDown)
        {
            return;
        }

        // Cancel must be set before the first await, because WPF reads the event args when the
        // handler returns to it.
        e.Cancel = true;
        await _viewModel.ShutdownAsync();
        _root.Dispose();
        _shutDown = true;
        Close();
    }

    private void Play()
    {
        try
        {
            // The client profile is migrated before every launch, using the installed version, or
            // null when no installed state is recorded.
            ClientProfileMigration.MigrateIfNeeded(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                _root.InstalledStateStore.Load()?.Version);
            _root.ClientLauncher.Launch(new ClientLaunchRequest(_root.Options.Client.PreferredRenderer));
            // A successful launch clears the text of any earlier launch error.
            _launchError.Text = string.Empty;
            switch (_root.Options.GameStartBehavior)
            {
                case GameStartBehavior.Minimize:
                    WindowState = WindowState.Minimized;
                    break;
                case GameStartBehavior.Close:
                    // This Close goes through OnClosing, so the root is disposed just as on any
                    // other close.
                    Close();
                    break;
            }
        }
        catch (Exception exception)
        {
            // The window shows the handler's message rather than the raw exception.
            _launchError.Text = _root.ErrorHandler.Handle(exception, "client launch").Message;
        }
    }

    private static T Bound<T>(T element, DependencyProperty property, string path)
        where T : FrameworkElement
    {
        // The binding is one-way because the view only reads view-model state.
        element.SetBinding(property, new Binding(path) { Mode = BindingMode.OneWay });
        return element;
    }

    private static Button Button(string text, string enabledWhen, Action click)
    {
        Button button = Bound(new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 4, 12, 4) },
            IsEnabledProperty, enabledWhen);
        // Each button's IsEnabled is bound to the named view-model property, so the handlers run
        // only when the view model allows them.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Runs view-model updates on the window's dispatcher.</summary>
    private sealed class WpfUpdateUiDispatcher(Dispatcher dispatcher) : IUpdateUiDispatcher
    {
        public bool CheckAccess() => dispatcher.CheckAccess();

        /// <summary>
        /// BeginInvoke queues the action, so Post never runs it inline, even on the UI thread.
        /// </summary>
        public void Post(Action action) => dispatcher.BeginInvoke(action);
    }
}
