/*
 * Starts the WinUI application and creates the main window. When the command line asks for one of
 * three test modes, it moves that window off-screen and queues the matching test method on the
 * window's dispatcher. A launch failure is written to a text file under local application data and
 * then rethrown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace IconChanger2026.WinUI
{
    public partial class App : Application
    {
        private Window? _window;

        public App()
        {
            // Runs before InitializeComponent, so it is called on the application object before
            // its XAML is loaded.
            IconChanger2026.UiPreview.PreviewDiagnostics.Initialize(this);
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                var commandLine = Environment.GetCommandLineArgs();
                // GetCommandLineArgs puts the executable at element 0, so this needs exactly one
                // value after the flag, e.g. ["app.exe", "--suggestion-preview-test", "x"].
                var suggestionPreviewTest = commandLine.Length == 3
                    && commandLine[1] == "--suggestion-preview-test";
                var smokeIndex = Array.IndexOf(commandLine, "--mode-smoke-test");
                // The flag may appear anywhere but needs one value after it: ["app.exe",
                // "--mode-smoke-test", "m"] gives index 1, and 1 + 1 < 3 holds.
                var modeSmokeTest = smokeIndex >= 0 && smokeIndex + 1 < commandLine.Length;
                var editorIndex = Array.IndexOf(commandLine, "--editor-smoke-test");
                // Needs two values after the flag, read at editorIndex + 1 and editorIndex + 2.
                var editorSmokeTest = editorIndex >= 0 && editorIndex + 2 < commandLine.Length;
                _window = new MainWindow(suggestionPreviewTest || modeSmokeTest || editorSmokeTest);
                if (suggestionPreviewTest || modeSmokeTest || editorSmokeTest)
                {
                    var handle = WinRT.Interop.WindowNative.GetWindowHandle(_window);
                    var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(handle);
                    var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
                    // Test runs place the window far off the visible desktop instead of hiding it,
                    // so it can still be activated.
                    appWindow.Move(new Windows.Graphics.PointInt32(-20000, -20000));
                }
                _window.Activate();
                if (suggestionPreviewTest)
                {
                    // Queued after Activate, so the test starts only when the dispatcher processes
                    // this item after OnLaunched has returned.
                    _window.DispatcherQueue.TryEnqueue(async () =>
                    {
                        await ((MainWindow)_window).RunSuggestionPreviewTest(commandLine[2]);
                    });
                }
                if (modeSmokeTest)
                {
                    _window.DispatcherQueue.TryEnqueue(async () =>
                        await ((MainWindow)_window).RunModeSmokeTest(commandLine[smokeIndex + 1]));
                }
                if (editorSmokeTest)
                {
                    _window.DispatcherQueue.TryEnqueue(async () =>
                        await ((MainWindow)_window).RunEditorSmokeTest(commandLine[editorIndex + 1], commandLine[editorIndex + 2]));
                }
            }
            catch (Exception error)
            {
                // A startup exception inside OnLaunched can cross an unmanaged
                // WinUI boundary and terminate without visible diagnostics.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IconChanger2026", "winui-startup-error.txt");
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                System.IO.File.WriteAllText(path, error.ToString());
                // Rethrows after logging, keeping the original stack trace.
                throw;
            }
        }
    }
}
