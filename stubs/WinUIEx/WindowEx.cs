// Stand-in for WinUIEx (WinUI extensions library): only what the app uses, a WindowEx is a plain Window.
using Microsoft.UI.Xaml;

namespace WinUIEx;

public class WindowEx : Window;
