/*
 * Sets up the main window: content is drawn into the title-bar area, the AppTitleBar element acts
 * as the title bar, the icon is set, and the frame opens MainPage with the scope factory as its
 * navigation parameter.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;

namespace RenveDex;

public sealed partial class MainWindow : Window
{
    public MainWindow(IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.SetIcon("Assets/Seltevia.ico");
        RootFrame.Navigate(typeof(MainPage), scopeFactory);
    }
}
