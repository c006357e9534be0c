// Stand-in for the Android host: starts nManager as MainApplication does and plays the platform's
// part with no screen: one UI thread, the app data folder, window and page lifecycle, alerts,
// taps and the back button. It prints the current page as text and takes commands on stdin:
// tap N, type N TEXT, back, show, quit. Usage: Host [DATA_FOLDER]
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MauiApp1;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Stubs;

public sealed class Host : IDisposable, IDispatcher, IDispatcherProvider, IKeyedServiceProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _uiThread;
    readonly IServiceProvider _appServices;
    readonly IMauiContext _context;
    readonly List<Element> _targets = new();
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public Window Window { get; }
    public List<string> Alerts { get; } = new();

    public Host(string folder)
    {
        AppDataFolder.Use(folder);
        _uiThread = new Thread(RunQueue) { IsBackground = true, Name = "UI" };
        _uiThread.Start();
        DispatcherProvider.SetCurrent(this);
        var app = MauiProgram.CreateMauiApp();
        _appServices = app.Services;
        _context = new MauiContext(this);
        Window = Invoke(() =>
        {
            var window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(_context));
            window.Handler = new NullHandler(_context);
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            return window;
        });
    }

    public Page CurrentPage => Window.Navigation.ModalStack.LastOrDefault() ?? ((NavigationPage)Window.Page!).CurrentPage;

    /// <summary>Runs one typed command on the UI thread.</summary>
    public void Run(string command)
    {
        var words = command.Split(' ', 3);
        Invoke(() =>
        {
            switch (words[0])
            {
                case "tap" when _targets[int.Parse(words[1]) - 1] is IButton button:
                    button.Clicked();
                    break;
                case "tap":
                    var card = (View)_targets[int.Parse(words[1]) - 1];
                    // As the platform's gesture code does.
                    typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
                        .Invoke(card.GestureRecognizers.OfType<TapGestureRecognizer>().First(), [card, null]);
                    break;
                case "type":
                    ((Entry)_targets[int.Parse(words[1]) - 1]).Text = words.Length > 2 ? words[2] : "";
                    break;
                case "back":
                    Window.Page!.SendBackButtonPressed();
                    break;
            }
            return 0;
        });
    }

    /// <summary>The current page as text; tap and type take the numbers it shows.</summary>
    public string Screen() => Invoke(() =>
    {
        GiveHandlers();
        _targets.Clear();
        var text = new StringBuilder($"== {CurrentPage.GetType().Name}\n");
        Print(CurrentPage, text);
        return text.ToString();
    });

    void Print(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            text.Append($"[{Target(view)}] card\n");
        switch (element)
        {
            case Label label:
                text.Append($"  {label.Text}\n");
                return;
            case Entry entry:
                text.Append($"[{Target(entry)}] entry \"{entry.Text}\" ({entry.Placeholder})\n");
                return;
            case Button button:
                text.Append($"[{Target(button)}] button {(string.IsNullOrEmpty(button.Text) ? Describe(button.ImageSource) : button.Text)}\n");
                return;
            case ImageButton imageButton:
                text.Append($"[{Target(imageButton)}] button {Describe(imageButton.Source)}\n");
                return;
            case Image image:
                text.Append($"  image {Describe(image.Source)}\n");
                return;
            case WebView webView:
                var url = (webView.Source as UrlWebViewSource)?.Url;
                text.Append($"  web {url} {Fetch(url)}\n");
                return;
            case CollectionView list:
                // One view per item from the ItemTemplate, as the platform's list builds them.
                foreach (var item in list.ItemsSource ?? Array.Empty<object>())
                {
                    var itemView = (View)list.ItemTemplate.CreateContent();
                    itemView.BindingContext = item;
                    text.Append("  ---\n");
                    Print(itemView, text);
                }
                return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Print(child, text);
    }

    int Target(Element element)
    {
        _targets.Add(element);
        return _targets.Count;
    }

    static string Describe(ImageSource? source) => source switch
    {
        FileImageSource file => file.File,
        UriImageSource uri => uri.Uri.ToString(),
        _ => ""
    };

    string Fetch(string? url)
    {
        try
        {
            var response = _http.GetAsync(url).GetAwaiter().GetResult();
            var title = Regex.Match(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), "<title>(.*?)</title>").Groups[1].Value;
            return $"{(int)response.StatusCode} \"{title}\"";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    // Page.DisplayAlert reaches the window only from a page with a handler.
    void GiveHandlers()
    {
        var nav = (NavigationPage)Window.Page!;
        foreach (var page in nav.Navigation.NavigationStack.Prepend(nav).Concat(Window.Navigation.ModalStack))
            page.Handler ??= new NullHandler(_context);
    }

    Task<bool> Alert(Page page, AlertArguments alert)
    {
        var line = $"ALERT {alert.Title}: {alert.Message} [{alert.Cancel}]";
        Alerts.Add(line);
        Console.WriteLine(line);
        // Every alert is answered at once with false, as if Cancel were tapped, and is recorded in
        // Alerts; on a device the task completes only when the user closes the dialog.
        return Task.FromResult(false);
    }

    public void Dispose()
    {
        Invoke(() =>
        {
            ((IWindow)Window).Deactivated();
            ((IWindow)Window).Destroying();
            return 0;
        });
        _http.Dispose();
    }

    public T Invoke<T>(Func<T> action)
    {
        var done = new TaskCompletionSource<T>();
        _queue.Add(() =>
        {
            try { done.SetResult(action()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    void RunQueue()
    {
        SynchronizationContext.SetSynchronizationContext(new UiContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception e) { Console.WriteLine($"error: {e}"); }
        }
    }

    // The UI thread's dispatcher, for every thread.
    public IDispatcher? GetForCurrentThread() => this;
    public bool IsDispatchRequired => Thread.CurrentThread != _uiThread;
    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }
    /// <summary>
    /// Throws for any timer, where MAUI's platform dispatchers return a working IDispatcherTimer.
    /// </summary>
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

    // The app's services, and the alert hook the window's AlertManager asks for.
    public object? GetService(Type serviceType) => _appServices.GetService(serviceType);
    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey is "Microsoft.Maui.Controls.DisplayAlert" ? (Func<Page, AlertArguments, Task<bool>>)Alert
        : ((IKeyedServiceProvider)_appServices).GetKeyedService(serviceType, serviceKey);
    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");

    sealed class UiContext(Host host) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => host.Dispatch(() => d(state));
    }

    // A platform view that does nothing: it only marks the element as shown.
    sealed class NullHandler(IMauiContext context) : IViewHandler
    {
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public IMauiContext? MauiContext => context;
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
        /// <summary>
        /// Every view measures as zero and arranging does nothing, where platform handlers measure
        /// and place native views.
        /// </summary>
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }

    public static void Main(string[] args)
    {
        var folder = args.Length > 0 ? args[0]
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "nManager");
        Directory.CreateDirectory(folder);
        using var host = new Host(folder);
        Console.Write(host.Screen());
        string? command;
        while ((command = Console.ReadLine()) != null && command != "quit")
        {
            try
            {
                if (command != "show") host.Run(command);
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: {e.Message}");
            }
            // Lets the page's own work after a tap settle before the screen is printed.
            Thread.Sleep(1000);
            Console.Write(host.Screen());
        }
    }
}

/// <summary>The app data and cache folder, as the platform's file system gives them.</summary>
public sealed class AppDataFolder(string folder) : IFileSystem
{
    public static void Use(string folder) =>
        // FileSystem.SetCurrent is internal; this is the one place it is called by reflection.
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new AppDataFolder(folder)]);

    /// <summary>
    /// Cache and app data share one folder here, where the platform gives two separate folders.
    /// </summary>
    public string CacheDirectory => folder;
    public string AppDataDirectory => folder;
    /// <summary>
    /// No package files exist here: every open throws FileNotFoundException and every existence
    /// check gives false, where the platform reads the files packaged with the app.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}
