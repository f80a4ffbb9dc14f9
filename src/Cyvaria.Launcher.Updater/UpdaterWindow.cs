/*
 * Shows a borderless WPF progress window for the self-update on a dedicated background STA thread
 * that runs its own dispatcher loop. TryStart starts that thread and waits up to five seconds for
 * Run to build the window from the XAML layout and signal readiness, returning null if the window
 * failed or the wait timed out. The update thread then calls Report and Finish, which only queue
 * changes onto the window's dispatcher through Post and swallow failures, so display problems
 * never stop the update. Finish ends the loop by closing the window and shutting the dispatcher
 * down after a pause.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Cyvaria.Launcher.Auxiliary.SelfUpdate;

namespace Cyvaria.Launcher.Updater;

/// <summary>
/// A minimal progress window for the handoff copy. It runs on its own STA dispatcher thread so the
/// update work on the calling thread can report progress to it.
/// </summary>
internal sealed class UpdaterWindow : IProgress<SelfUpdateProgress>
{
    /// <summary>
    /// Run looks up Logo, Status, Bar and Hint by name; the ProgressBar template keeps the
    /// PART_Track and PART_Indicator parts WPF uses to size the filled portion, and the bar starts
    /// indeterminate.
    /// </summary>
    private const string Layout = """
        <Window xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                Title="Cyvaria Launcher - Updating" Width="480" SizeToContent="Height"
                WindowStyle="None" AllowsTransparency="True" Background="Transparent"
                ResizeMode="NoResize" WindowStartupLocation="CenterScreen" ShowInTaskbar="True">
          <Border Margin="14" CornerRadius="8" Background="#1F1910" BorderBrush="#C8A46A" BorderThickness="1" Padding="22,20">
            <Border.Effect>
              <DropShadowEffect BlurRadius="18" ShadowDepth="0" Opacity="0.7" Color="#000000" />
            </Border.Effect>
            <Grid>
              <Grid.ColumnDefinitions>
                <ColumnDefinition Width="Auto" />
                <ColumnDefinition Width="*" />
              </Grid.ColumnDefinitions>
              <Image x:Name="Logo" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" Width="72" Height="72" Margin="0,0,18,0" VerticalAlignment="Top" />
              <StackPanel Grid.Column="1">
                <TextBlock Text="UPDATING THE LAUNCHER" Foreground="#C8A46A" FontFamily="Segoe UI" FontSize="13" FontWeight="SemiBold" />
                <TextBlock x:Name="Status" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" Text="Preparing the update" Foreground="#E5D5B7"
                           FontFamily="Segoe UI" FontSize="14" Margin="0,10,0,12" TextWrapping="Wrap" />
                <ProgressBar x:Name="Bar" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" Height="8" Minimum="0" Maximum="100" IsIndeterminate="True"
                             Foreground="#C8A46A" Background="#261E14" BorderThickness="0">
                  <ProgressBar.Template>
                    <ControlTemplate TargetType="ProgressBar">
                      <Border Background="{TemplateBinding Background}" CornerRadius="4" ClipToBounds="True">
                        <Grid>
                          <Rectangle x:Name="PART_Track" />
                          <Border x:Name="PART_Indicator" HorizontalAlignment="Left" Background="{TemplateBinding Foreground}" CornerRadius="4" />
                        </Grid>
                      </Border>
                    </ControlTemplate>
                  </ProgressBar.Template>
                </ProgressBar>
                <TextBlock x:Name="Hint" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                           Text="Do not close this window. The Launcher will reopen by itself in a moment."
                           Foreground="#8B7A5E" FontFamily="Segoe UI" FontSize="11" Margin="0,12,0,0" TextWrapping="Wrap" />
              </StackPanel>
            </Grid>
          </Border>
        </Window>
        """;

    /// <summary>
    /// Set by Run once the window is shown or has failed; TryStart waits on it before reading
    /// _window.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Written on the window thread and used by Post from other threads to queue work onto that
    /// thread.
    /// </summary>
    private Dispatcher? _dispatcher;
    private Window? _window;
    private TextBlock? _status;
    private TextBlock? _hint;
    private ProgressBar? _bar;

    private UpdaterWindow()
    {
    }

    /// <summary>Opens the window on its own thread; returns <c>null</c> when no UI can be shown.</summary>
    public static UpdaterWindow? TryStart(string installRoot)
    {
        try
        {
            var host = new UpdaterWindow();
            // Background, so this thread cannot keep the process alive after Main returns.
            var thread = new Thread(() => host.Run(installRoot))
            {
                IsBackground = true,
                Name = "Cyvaria updater window"
            };
            // WPF windows require a single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A host is returned only when Run signalled within five seconds and left a window;
            // otherwise the caller proceeds without UI.
            return host._ready.Wait(TimeSpan.FromSeconds(5)) && host._window is not null ? host : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    private void Run(string installRoot)
    {
        try
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            // A XAML error, a missing name or a wrong cast throws here and is caught below,
            // leaving _window null.
            _window = (Window)XamlReader.Parse(Layout);
            _status = (TextBlock)_window.FindName("Status");
            _hint = (TextBlock)_window.FindName("Hint");
            _bar = (ProgressBar)_window.FindName("Bar");

            var logo = (Image)_window.FindName("Logo");
            // A logo file that exists but cannot be decoded also throws into the catch, so the
            // whole window is dropped, not just the image.
            logo.Source = LoadLogo(installRoot);

            _window.Show();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _window = null;
        }
        finally
        {
            // Signalling in finally wakes TryStart at once on failure instead of letting it wait
            // out the timeout.
            _ready.Set();
        }

        if (_window is not null)
        {
            // Blocks this thread processing window messages until Finish calls InvokeShutdown.
            Dispatcher.Run();
        }
    }

    private static ImageSource? LoadLogo(string installRoot)
    {
        var path = Path.Combine(installRoot, "Assets", "LOGO-removebg-preview.png");
        // Without the file the Image stays empty and the window still opens.
        if (!File.Exists(path))
        {
            return null;
        }

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad with an in-memory copy of the bytes means the file is not kept open, and Freeze
        // makes the bitmap unmodifiable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(File.ReadAllBytes(path));
        image.EndInit();
        image.Freeze();
        return image;
    }

    public void Report(SelfUpdateProgress value)
    {
        Post(() =>
        {
            // The percentage is appended only during the Downloading stage, with no decimals;
            // other stages show the message alone even when a percent is given.
            _status!.Text = value.Message + (value.Percent is { } percent && value.Stage == SelfUpdateStage.Downloading
                ? $" — {percent:0}%"
                : string.Empty);
            if (value.Percent is { } progress)
            {
                _bar!.IsIndeterminate = false;
                // Out-of-range values are clamped, so 130 shows as 100 and -5 as 0; a null percent
                // switches the bar back to indeterminate.
                _bar.Value = Math.Clamp(progress, 0, 100);
            }
            else
            {
                _bar!.IsIndeterminate = true;
            }
        });
    }

    /// <summary>Shows the result briefly, then lets the window go (the handoff exits afterwards).</summary>
    public void Finish(bool succeeded, string message)
    {
        Post(() =>
        {
            _bar!.IsIndeterminate = false;
            _bar.Value = 100;
            _status!.Text = message;
            if (!succeeded)
            {
                _bar.Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x3C, 0x29));
                _status.Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0xD5, 0xB7));
                _hint!.Text = "You can keep using the Launcher normally.";
            }
            else
            {
                _hint!.Text = string.Empty;
            }
        });

        // Sleeps on the caller's thread, not the window thread, so the window keeps repainting
        // while the result stays up for 1.2 seconds on success or 5 on failure.
        Thread.Sleep(succeeded ? 1200 : 5000);
        Post(() =>
        {
            _window?.Close();
            // Shutting down the dispatcher ends Dispatcher.Run in Run, letting the window thread
            // finish.
            _dispatcher?.InvokeShutdown();
        });
    }

    private void Post(Action action)
    {
        try
        {
            // With no dispatcher nothing happens; BeginInvoke queues without waiting, and
            // exceptions from the action or from queuing are ignored, except out-of-memory.
            _dispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                }
            }));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }
}
