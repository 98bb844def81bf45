/*
 * Builds the home view's control tree in code instead of markup. The header row holds the logo, a
 * strip of slanted tabs and a toolbar of icon buttons; the body row holds either the device-card
 * list or the supported-devices view; two light-dismiss popup menus sit on top.
 * InitializeComponent creates each control and registers the ones later code reaches by name in a
 * NameScope. It ties visibility, text, commands and badge counts to data-context properties
 * through bindings. Small static factories give tabs, frames, icons, menu items and popups a
 * shared look, using the brushes and path strings declared at the top.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using RenlaNor.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace RenlaNor.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Keys looked up in resources at run time: the pixel font is bound through BindResource so it
    /// follows resource changes, while the frame geometry is read once per frame by
    /// FindFrameGeometry.
    /// </summary>
    private const string PixelFontKey = "AppPixelFont";
    private const string FrameGeometryKey = "CutCornerFrameGeometry";
    /// <summary>
    /// Unlike the two keys above, this is a font family name passed straight to FontFamily, not a
    /// resource key.
    /// </summary>
    private const string MenuFontFamily = "Segoe UI";

    /// <summary>
    /// Colors are packed ARGB; the selected and hover tab brushes below reuse the accent's RGB at
    /// alpha 0x4D (77 of 255, about 30%) and 0x33 (51, about 20%).
    /// </summary>
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFF6357FF);
    private static readonly IBrush SelectedTabBrush = new ImmutableSolidColorBrush(0x4D6357FF);
    private static readonly IBrush HoverTabBrush = new ImmutableSolidColorBrush(0x336357FF);
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFF);
    private static readonly IBrush BadgeBrush = new ImmutableSolidColorBrush(0xFFFF383C);
    private static readonly IBrush GuestBrush = new ImmutableSolidColorBrush(0xFF786DFF);
    private static readonly IBrush MenuBackgroundBrush = new ImmutableSolidColorBrush(0xFF000000);
    private static readonly IBrush MenuHeaderBrush = new ImmutableSolidColorBrush(0xFFBEBCEA);
    /// <summary>
    /// Same RGB as MenuHeaderBrush at alpha 0xB3 (179 of 255, about 70%), used for menu item icons.
    /// </summary>
    private static readonly IBrush MenuIconBrush = new ImmutableSolidColorBrush(0xB3BEBCEA);
    private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFF);

    /// <summary>
    /// Path markup strings like this one are parsed with Geometry.Parse each time an element using
    /// them is built; the logo is drawn with Stretch.Fill into a 94×56 box.
    /// </summary>
    private const string LogoGeometry = "        M94 40.7644V56H40.9847C30.0801 56 20.2244 48.0546 19.1601 37.1754C19.002 35.56 19.002 33.964 19.2372 32.4412H25.8656C24.2345 41.4855 31.2562 49.4154 39.9977 49.4154H87.4371V42.8153C87.4371 40.2749 85.4013 38.2546 82.8794 38.2546H55.1629V31.6894H84.931C89.9435 31.6894 93.9691 35.7488 93.9691 40.7337L94 40.7644Z         M94 14.0443V20.6096H40.5298C39.0103 20.6096 37.4758 20.8448 36.0336 21.3151H24.1882C27.994 16.8779 33.697 14.0443 39.9977 14.0443H94Z         M73.7292 22.915V22.9613L73.5866 23.181L73.3821 23.4625L73.3361 23.5242L73.1626 23.8056L72.9581 24.0716L72.8 24.3067L72.7383 24.3684L72.5338 24.6036L72.3297 24.8234L72.0635 25.1356L71.89 25.3554L71.5777 25.6522L71.3578 25.8565L71.1534 26.0609L71.0765 26.1534L70.6213 26.5312L70.5598 26.5774L70.3245 26.8126L70.1046 26.9861L69.8233 27.1442L69.7615 27.2212L69.5265 27.3947L69.3066 27.5528L69.1794 27.6299L68.8977 27.788L68.6782 27.9306L68.3002 28.1658L68.0185 28.3084L67.7217 28.4664C67.5945 28.5436 67.5482 28.5937 67.4249 28.6245L67.1278 28.7672C66.8928 28.8944 66.7038 28.9715 66.4994 29.0486H66.4222L66.1254 29.1912C66.0481 29.2375 65.921 29.2683 65.8286 29.3184H65.7822C65.705 29.3647 65.5778 29.3956 65.5006 29.3956L65.4391 29.4418C65.3119 29.4881 65.2347 29.5189 65.1574 29.5189H65.0805L64.7834 29.6115L64.6562 29.6577C63.403 29.9546 62.1347 30.1589 60.8505 30.1589H13.1448C10.0909 30.1589 7.56914 32.684 7.56914 35.6911V41.9595H1.00633V35.6911C1.00633 29.0601 6.45862 23.5897 13.1487 23.5897H60.8851C62.0305 23.5897 63.1871 23.37 64.1744 22.915H73.7292Z         M75.5763 11.7698H68.6667C67.4134 8.71264 64.3594 6.58076 60.8814 6.58076H0V0H60.8814C68.0264 0 74.0572 5.00014 75.5763 11.7698Z        ";

    private const string SearchIconGeometry = "M22.1333 24L13.7333 15.6C13.0667 16.1333 12.3 16.5556 11.4333 16.8667C10.5667 17.1778 9.64444 17.3333 8.66667 17.3333C6.24444 17.3333 4.19444 16.4944 2.51667 14.8167C0.838889 13.1389 0 11.0889 0 8.66667C0 6.24444 0.838889 4.19444 2.51667 2.51667C4.19444 0.838889 6.24444 0 8.66667 0C11.0889 0 13.1389 0.838889 14.8167 2.51667C16.4944 4.19444 17.3333 6.24444 17.3333 8.66667C17.3333 9.64444 17.1778 10.5667 16.8667 11.4333C16.5556 12.3 16.1333 13.0667 15.6 13.7333L24 22.1333L22.1333 24ZM8.66667 14.6667C10.3333 14.6667 11.75 14.0833 12.9167 12.9167C14.0833 11.75 14.6667 10.3333 14.6667 8.66667C14.6667 7 14.0833 5.58333 12.9167 4.41667C11.75 3.25 10.3333 2.66667 8.66667 2.66667C7 2.66667 5.58333 3.25 4.41667 4.41667C3.25 5.58333 2.66667 7 2.66667 8.66667C2.66667 10.3333 3.25 11.75 4.41667 12.9167C5.58333 14.0833 7 14.6667 8.66667 14.6667Z";

    private const string HelpIconGeometry = "M12 26.6667L11.6667 22.6667H11.3333C8.17778 22.6667 5.5 21.5667 3.3 19.3667C1.1 17.1667 0 14.4889 0 11.3333C0 8.17778 1.1 5.5 3.3 3.3C5.5 1.1 8.17778 0 11.3333 0C12.9111 0 14.3833 0.294444 15.75 0.883333C17.1167 1.47222 18.3167 2.28333 19.35 3.31667C20.3833 4.35 21.1944 5.55 21.7833 6.91667C22.3722 8.28333 22.6667 9.75556 22.6667 11.3333C22.6667 13 22.3944 14.6 21.85 16.1333C21.3056 17.6667 20.5611 19.0889 19.6167 20.4C18.6722 21.7111 17.55 22.9 16.25 23.9667C14.95 25.0333 13.5333 25.9333 12 26.6667ZM14.6667 21.8C16.2444 20.4667 17.5278 18.9056 18.5167 17.1167C19.5056 15.3278 20 13.4 20 11.3333C20 8.91111 19.1611 6.86111 17.4833 5.18333C15.8056 3.50556 13.7556 2.66667 11.3333 2.66667C8.91111 2.66667 6.86111 3.50556 5.18333 5.18333C3.50556 6.86111 2.66667 8.91111 2.66667 11.3333C2.66667 13.7556 3.50556 15.8056 5.18333 17.4833C6.86111 19.1611 8.91111 20 11.3333 20H14.6667V21.8ZM12.2667 18.2333C12.5333 17.9667 12.6667 17.6444 12.6667 17.2667C12.6667 16.8889 12.5333 16.5667 12.2667 16.3C12 16.0333 11.6778 15.9 11.3 15.9C10.9222 15.9 10.6 16.0333 10.3333 16.3C10.0667 16.5667 9.93333 16.8889 9.93333 17.2667C9.93333 17.6444 10.0667 17.9667 10.3333 18.2333C10.6 18.5 10.9222 18.6333 11.3 18.6333C11.6778 18.6333 12 18.5 12.2667 18.2333ZM10.3333 14.4H12.3333C12.3333 13.7333 12.4 13.2667 12.5333 13C12.6667 12.7333 13.0889 12.2444 13.8 11.5333C14.2 11.1333 14.5333 10.7 14.8 10.2333C15.0667 9.76667 15.2 9.26667 15.2 8.73333C15.2 7.6 14.8167 6.75 14.05 6.18333C13.2833 5.61667 12.3778 5.33333 11.3333 5.33333C10.3556 5.33333 9.53333 5.60556 8.86667 6.15C8.2 6.69444 7.73333 7.35556 7.46667 8.13333L9.33333 8.86667C9.44444 8.48889 9.65555 8.11667 9.96667 7.75C10.2778 7.38333 10.7333 7.2 11.3333 7.2C11.9333 7.2 12.3833 7.36667 12.6833 7.7C12.9833 8.03333 13.1333 8.4 13.1333 8.8C13.1333 9.17778 13.0222 9.51667 12.8 9.81667C12.5778 10.1167 12.3111 10.4222 12 10.7333C11.2222 11.4 10.75 11.9278 10.5833 12.3167C10.4167 12.7056 10.3333 13.4 10.3333 14.4Z";

    /// <summary>
    /// This bell path, like ProfileFallbackGeometry and GuestIconGeometry, goes unstretched into a
    /// 56×56 Canvas, so its own coordinates set where it sits in the frame; the other icons are
    /// scaled into boxes by CreateCenteredIcon or CreateMenuItem.
    /// </summary>
    private const string BellIconGeometry = "M17.334 37.3337V34.667H20.0007V25.3337C20.0007 23.4892 20.5562 21.8503 21.6673 20.417C22.7784 18.9837 24.2229 18.0448 26.0007 17.6003V16.667C26.0007 16.1114 26.1951 15.6392 26.584 15.2503C26.9729 14.8614 27.4451 14.667 28.0007 14.667C28.5562 14.667 29.0284 14.8614 29.4173 15.2503C29.8062 15.6392 30.0007 16.1114 30.0007 16.667V17.6003C31.7784 18.0448 33.2229 18.9837 34.334 20.417C35.4451 21.8503 36.0007 23.4892 36.0007 25.3337V34.667H38.6673V37.3337H17.334ZM28.0007 41.3337C27.2673 41.3337 26.6395 41.0725 26.1173 40.5503C25.5951 40.0281 25.334 39.4003 25.334 38.667H30.6673C30.6673 39.4003 30.4062 40.0281 29.884 40.5503C29.3618 41.0725 28.734 41.3337 28.0007 41.3337ZM22.6673 34.667H33.334V25.3337C33.334 23.867 32.8118 22.6114 31.7673 21.567C30.7229 20.5225 29.4673 20.0003 28.0007 20.0003C26.534 20.0003 25.2784 20.5225 24.234 21.567C23.1895 22.6114 22.6673 23.867 22.6673 25.3337V34.667Z";

    private const string SettingsIconGeometry = "M24.3329 41.3337L23.7996 37.067C23.5107 36.9559 23.2385 36.8225 22.9829 36.667C22.7274 36.5114 22.4774 36.3448 22.2329 36.167L18.2663 37.8337L14.5996 31.5003L18.0329 28.9003C18.0107 28.7448 17.9996 28.5948 17.9996 28.4503V27.5503C17.9996 27.4059 18.0107 27.2559 18.0329 27.1003L14.5996 24.5003L18.2663 18.167L22.2329 19.8337C22.4774 19.6559 22.7329 19.4892 22.9996 19.3337C23.2663 19.1781 23.5329 19.0448 23.7996 18.9337L24.3329 14.667H31.6663L32.1996 18.9337C32.4885 19.0448 32.7607 19.1781 33.0163 19.3337C33.2718 19.4892 33.5218 19.6559 33.7663 19.8337L37.7329 18.167L41.3996 24.5003L37.9663 27.1003C37.9885 27.2559 37.9996 27.4059 37.9996 27.5503V28.4503C37.9996 28.5948 37.9774 28.7448 37.9329 28.9003L41.3663 31.5003L37.6996 37.8337L33.7663 36.167C33.5218 36.3448 33.2663 36.5114 32.9996 36.667C32.7329 36.8225 32.4663 36.9559 32.1996 37.067L31.6663 41.3337H24.3329ZM26.6663 38.667H29.2996L29.7663 35.1337C30.4552 34.9559 31.0941 34.6948 31.6829 34.3503C32.2718 34.0059 32.8107 33.5892 33.2996 33.1003L36.5996 34.467L37.8996 32.2003L35.0329 30.0337C35.1441 29.7225 35.2218 29.3948 35.2663 29.0503C35.3107 28.7059 35.3329 28.3559 35.3329 28.0003C35.3329 27.6448 35.3107 27.2948 35.2663 26.9503C35.2218 26.6059 35.1441 26.2781 35.0329 25.967L37.8996 23.8003L36.5996 21.5337L33.2996 22.9337C32.8107 22.4225 32.2718 21.9948 31.6829 21.6503C31.0941 21.3059 30.4552 21.0448 29.7663 20.867L29.3329 17.3337H26.6996L26.2329 20.867C25.5441 21.0448 24.9052 21.3059 24.3163 21.6503C23.7274 21.9948 23.1885 22.4114 22.6996 22.9003L19.3996 21.5337L18.0996 23.8003L20.9663 25.9337C20.8552 26.267 20.7774 26.6003 20.7329 26.9337C20.6885 27.267 20.6663 27.6225 20.6663 28.0003C20.6663 28.3559 20.6885 28.7003 20.7329 29.0337C20.7774 29.367 20.8552 29.7003 20.9663 30.0337L18.0996 32.2003L19.3996 34.467L22.6996 33.067C23.1885 33.5781 23.7274 34.0059 24.3163 34.3503C24.9052 34.6948 25.5441 34.9559 26.2329 35.1337L26.6663 38.667ZM28.0663 32.667C29.3552 32.667 30.4552 32.2114 31.3663 31.3003C32.2774 30.3892 32.7329 29.2892 32.7329 28.0003C32.7329 26.7114 32.2774 25.6114 31.3663 24.7003C30.4552 23.7892 29.3552 23.3337 28.0663 23.3337C26.7552 23.3337 25.6496 23.7892 24.7496 24.7003C23.8496 25.6114 23.3996 26.7114 23.3996 28.0003C23.3996 29.2892 23.8496 30.3892 24.7496 31.3003C25.6496 32.2114 26.7552 32.667 28.0663 32.667Z";

    private const string ProfileFallbackGeometry = "M20.9 18.2H33.5V19.6H34.9V28H33.5V29.4H23.7V35H20.9V18.2ZM23.7 26.6H32.1V21H23.7V26.6Z";

    private const string GuestIconGeometry = "M24.234 26.434C23.1895 25.3895 22.6673 24.134 22.6673 22.6673C22.6673 21.2007 23.1895 19.9451 24.234 18.9007C25.2784 17.8562 26.534 17.334 28.0007 17.334C29.4673 17.334 30.7229 17.8562 31.7673 18.9007C32.8118 19.9451 33.334 21.2007 33.334 22.6673C33.334 24.134 32.8118 25.3895 31.7673 26.434C30.7229 27.4784 29.4673 28.0007 28.0007 28.0007C26.534 28.0007 25.2784 27.4784 24.234 26.434ZM17.334 38.6673V34.934C17.334 34.1784 17.5284 33.484 17.9173 32.8507C18.3062 32.2173 18.8229 31.734 19.4673 31.4007C20.8451 30.7118 22.2451 30.1951 23.6673 29.8507C25.0895 29.5062 26.534 29.334 28.0007 29.334C29.4673 29.334 30.9118 29.5062 32.334 29.8507C33.7562 30.1951 35.1562 30.7118 36.534 31.4007C37.1784 31.734 37.6951 32.2173 38.084 32.8507C38.4729 33.484 38.6673 34.1784 38.6673 34.934V38.6673H17.334ZM20.0007 36.0007H36.0007V34.934C36.0007 34.6895 35.9395 34.4673 35.8173 34.2673C35.6951 34.0673 35.534 33.9118 35.334 33.8007C34.134 33.2007 32.9229 32.7507 31.7007 32.4507C30.4784 32.1507 29.2451 32.0007 28.0007 32.0007C26.7562 32.0007 25.5229 32.1507 24.3007 32.4507C23.0784 32.7507 21.8673 33.2007 20.6673 33.8007C20.4673 33.9118 20.3062 34.0673 20.184 34.2673C20.0618 34.4673 20.0007 34.6895 20.0007 34.934V36.0007ZM29.884 24.5507C30.4062 24.0284 30.6673 23.4007 30.6673 22.6673C30.6673 21.934 30.4062 21.3062 29.884 20.784C29.3618 20.2618 28.734 20.0007 28.0007 20.0007C27.2673 20.0007 26.6395 20.2618 26.1173 20.784C25.5951 21.3062 25.334 21.934 25.334 22.6673C25.334 23.4007 25.5951 24.0284 26.1173 24.5507C26.6395 25.0729 27.2673 25.334 28.0007 25.334C28.734 25.334 29.3618 25.0729 29.884 24.5507Z";

    private const string MenuProfileIconGeometry = "M5.175 6.825C4.39167 6.04167 4 5.1 4 4C4 2.9 4.39167 1.95833 5.175 1.175C5.95833 0.391667 6.9 0 8 0C9.1 0 10.0417 0.391667 10.825 1.175C11.6083 1.95833 12 2.9 12 4C12 5.1 11.6083 6.04167 10.825 6.825C10.0417 7.60833 9.1 8 8 8C6.9 8 5.95833 7.60833 5.175 6.825ZM0 16V13.2C0 12.6333 0.145833 12.1125 0.4375 11.6375C0.729167 11.1625 1.11667 10.8 1.6 10.55C2.63333 10.0333 3.68333 9.64583 4.75 9.3875C5.81667 9.12917 6.9 9 8 9C9.1 9 10.1833 9.12917 11.25 9.3875C12.3167 9.64583 13.3667 10.0333 14.4 10.55C14.8833 10.8 15.2708 11.1625 15.5625 11.6375C15.8542 12.1125 16 12.6333 16 13.2V16H0ZM2 14H14V13.2C14 13.0167 13.9542 12.85 13.8625 12.7C13.7708 12.55 13.65 12.4333 13.5 12.35C12.6 11.9 11.6917 11.5625 10.775 11.3375C9.85833 11.1125 8.93333 11 8 11C7.06667 11 6.14167 11.1125 5.225 11.3375C4.30833 11.5625 3.4 11.9 2.5 12.35C2.35 12.4333 2.22917 12.55 2.1375 12.7C2.04583 12.85 2 13.0167 2 13.2V14ZM9.4125 5.4125C9.80417 5.02083 10 4.55 10 4C10 3.45 9.80417 2.97917 9.4125 2.5875C9.02083 2.19583 8.55 2 8 2C7.45 2 6.97917 2.19583 6.5875 2.5875C6.19583 2.97917 6 3.45 6 4C6 4.55 6.19583 5.02083 6.5875 5.4125C6.97917 5.80417 7.45 6 8 6C8.55 6 9.02083 5.80417 9.4125 5.4125Z";

    private const string MenuContactIconGeometry = "M9 20L8.75 17H8.5C6.13333 17 4.125 16.175 2.475 14.525C0.825 12.875 0 10.8667 0 8.5C0 6.13333 0.825 4.125 2.475 2.475C4.125 0.825 6.13333 0 8.5 0C9.68333 0 10.7875 0.220833 11.8125 0.6625C12.8375 1.10417 13.7375 1.7125 14.5125 2.4875C15.2875 3.2625 15.8958 4.1625 16.3375 5.1875C16.7792 6.2125 17 7.31667 17 8.5C17 9.75 16.7958 10.95 16.3875 12.1C15.9792 13.25 15.4208 14.3167 14.7125 15.3C14.0042 16.2833 13.1625 17.175 12.1875 17.975C11.2125 18.775 10.15 19.45 9 20ZM11 16.35C12.1833 15.35 13.1458 14.1792 13.8875 12.8375C14.6292 11.4958 15 10.05 15 8.5C15 6.68333 14.3708 5.14583 13.1125 3.8875C11.8542 2.62917 10.3167 2 8.5 2C6.68333 2 5.14583 2.62917 3.8875 3.8875C2.62917 5.14583 2 6.68333 2 8.5C2 10.3167 2.62917 11.8542 3.8875 13.1125C5.14583 14.3708 6.68333 15 8.5 15H11V16.35ZM9.2 13.675C9.4 13.475 9.5 13.2333 9.5 12.95C9.5 12.6667 9.4 12.425 9.2 12.225C9 12.025 8.75833 11.925 8.475 11.925C8.19167 11.925 7.95 12.025 7.75 12.225C7.55 12.425 7.45 12.6667 7.45 12.95C7.45 13.2333 7.55 13.475 7.75 13.675C7.95 13.875 8.19167 13.975 8.475 13.975C8.75833 13.975 9 13.875 9.2 13.675ZM7.75 10.8H9.25C9.25 10.3 9.3 9.95 9.4 9.75C9.5 9.55 9.81667 9.18333 10.35 8.65C10.65 8.35 10.9 8.025 11.1 7.675C11.3 7.325 11.4 6.95 11.4 6.55C11.4 5.7 11.1125 5.0625 10.5375 4.6375C9.9625 4.2125 9.28333 4 8.5 4C7.76667 4 7.15 4.20417 6.65 4.6125C6.15 5.02083 5.8 5.51667 5.6 6.1L7 6.65C7.08333 6.36667 7.24167 6.0875 7.475 5.8125C7.70833 5.5375 8.05 5.4 8.5 5.4C8.95 5.4 9.2875 5.525 9.5125 5.775C9.7375 6.025 9.85 6.3 9.85 6.6C9.85 6.88333 9.76667 7.1375 9.6 7.3625C9.43333 7.5875 9.23333 7.81667 9 8.05C8.41667 8.55 8.0625 8.94583 7.9375 9.2375C7.8125 9.52917 7.75 10.05 7.75 10.8Z";

    private const string MenuInformationIconGeometry = "M9 15H11V9H9V15ZM10.7125 6.7125C10.9042 6.52083 11 6.28333 11 6C11 5.71667 10.9042 5.47917 10.7125 5.2875C10.5208 5.09583 10.2833 5 10 5C9.71667 5 9.47917 5.09583 9.2875 5.2875C9.09583 5.47917 9 5.71667 9 6C9 6.28333 9.09583 6.52083 9.2875 6.7125C9.47917 6.90417 9.71667 7 10 7C10.2833 7 10.5208 6.90417 10.7125 6.7125ZM10 20C8.61667 20 7.31667 19.7375 6.1 19.2125C4.88333 18.6875 3.825 17.975 2.925 17.075C2.025 16.175 1.3125 15.1167 0.7875 13.9C0.2625 12.6833 0 11.3833 0 10C0 8.61667 0.2625 7.31667 0.7875 6.1C1.3125 4.88333 2.025 3.825 2.925 2.925C3.825 2.025 4.88333 1.3125 6.1 0.7875C7.31667 0.2625 8.61667 0 10 0C11.3833 0 12.6833 0.2625 13.9 0.7875C15.1167 1.3125 16.175 2.025 17.075 2.925C17.975 3.825 18.6875 4.88333 19.2125 6.1C19.7375 7.31667 20 8.61667 20 10C20 11.3833 19.7375 12.6833 19.2125 13.9C18.6875 15.1167 17.975 16.175 17.075 17.075C16.175 17.975 15.1167 18.6875 13.9 19.2125C12.6833 19.7375 11.3833 20 10 20ZM10 18C12.2333 18 14.125 17.225 15.675 15.675C17.225 14.125 18 12.2333 18 10C18 7.76667 17.225 5.875 15.675 4.325C14.125 2.775 12.2333 2 10 2C7.76667 2 5.875 2.775 4.325 4.325C2.775 5.875 2 7.76667 2 10C2 12.2333 2.775 14.125 4.325 15.675C5.875 17.225 7.76667 18 10 18Z";

    private const string MenuLogOutIconGeometry = "M2 18C1.45 18 0.979167 17.8042 0.5875 17.4125C0.195833 17.0208 0 16.55 0 16V2C0 1.45 0.195833 0.979167 0.5875 0.5875C0.979167 0.195833 1.45 0 2 0H9V2H2V16H9V18H2ZM13 14L11.625 12.55L14.175 10H6V8H14.175L11.625 5.45L13 4L18 9L13 14Z";

    private const string MenuSignUpIconGeometry = "M9 18V16H16V2H9V0H16C16.55 0 17.0208 0.195833 17.4125 0.5875C17.8042 0.979167 18 1.45 18 2V16C18 16.55 17.8042 17.0208 17.4125 17.4125C17.0208 17.8042 16.55 18 16 18H9ZM7 14L5.625 12.55L8.175 10H0V8H8.175L5.625 5.45L7 4L12 9L7 14Z";

    /// <summary>
    /// These named elements are assigned only by InitializeComponent; the null! initializers mean
    /// they hold null until it has run, so no code may read them earlier.
    /// </summary>
    internal Grid ContentGrid = null!;
    /// <summary>
    /// Each tab stacks its polygons under its button. The devices tab's selected polygon starts
    /// visible and the supported-devices one hidden, matching DevicesSection showing and
    /// SupportedDevicesSection hidden at start. Click, pointer-enter and pointer-exit on these two
    /// tabs go to their OnDevicesTab and OnSupportedDevicesTab handlers.
    /// </summary>
    internal Polygon DevicesSelectedBg = null!;
    internal Polygon DevicesHoverBg = null!;
    internal Button DevicesTabButton = null!;
    /// <summary>
    /// The games and statistics tabs are built with a hover polygon only, with no selected polygon
    /// and no handlers attached in this builder.
    /// </summary>
    internal Polygon GamesHoverBg = null!;
    internal Button GamesTabButton = null!;
    internal Polygon StatisticsHoverBg = null!;
    internal Button StatisticsTabButton = null!;
    internal Polygon SupportedDevicesSelectedBg = null!;
    internal Polygon SupportedDevicesHoverBg = null!;
    internal Button SupportedDevicesTabButton = null!;
    /// <summary>
    /// Search and help keep the default cursor. Help, like GuestButton, is shown only while IsGuest
    /// is true, and ProfileButton only while it is false, via BoolConverters.Not.
    /// </summary>
    internal Button SearchButton = null!;
    internal Path SearchBg = null!;
    internal Button HelpButton = null!;
    internal Path HelpBg = null!;
    /// <summary>
    /// The notification button binds its Command to ToggleNotificationsCommand. Its red 20×20 badge
    /// sits at Canvas left 36, so it spans x 36 to 56 along the top edge; it shows
    /// UnreadNotificationsCount and is visible only while HasUnreadNotifications is true.
    /// </summary>
    internal Button NotifButton = null!;
    internal Path NotifBg = null!;
    internal Button SettingsButton = null!;
    internal Path SettingsBg = null!;
    /// <summary>
    /// Inside the profile button, an accent frame sits under a second frame filled with the
    /// AvatarImage brush, which is shown while HasAvatar is true. A white fallback glyph is shown
    /// otherwise. The avatar uses high-quality bitmap interpolation because the image is scaled
    /// into the frame.
    /// </summary>
    internal Button ProfileButton = null!;
    internal Path ProfileBg = null!;
    /// <summary>
    /// The guest button's canvas is not hit-test visible, so hit testing skips its frame and icon
    /// and leaves the button itself as the target.
    /// </summary>
    internal Button GuestButton = null!;
    internal Path GuestBg = null!;
    /// <summary>
    /// Margins of -20 on the left and bottom cancel ContentGrid's 20-pixel margin so the list
    /// reaches those edges of the root grid, and -44 on the right carries it 24 pixels past the
    /// right edge, with clipping off along this chain. A local style insets the vertical scroll bar
    /// by 10 pixels. The ItemsControl inside picks a card builder by each Devices item's view-model
    /// type.
    /// </summary>
    internal ScrollViewer DevicesSection = null!;
    /// <summary>
    /// Shares row 1 with DevicesSection and starts hidden.
    /// </summary>
    internal SupportedDevicesView SupportedDevicesSection = null!;
    /// <summary>
    /// Both popups are children of the root grid rather than ContentGrid, and anchor to
    /// ProfileButton and GuestButton respectively.
    /// </summary>
    internal Popup ProfilePopup = null!;
    internal Popup GuestPopup = null!;

    /// <summary>
    /// Order matters: every Register call happens before NameScope.SetNameScope attaches the scope
    /// to this view and Complete seals it. The root grid holds ContentGrid (a 72-pixel header row
    /// over a star-sized body row, 20-pixel margin) and the two popups. The profile menu shows
    /// UserName, trimmed with an ellipsis and repeated in a tooltip for the full text, then
    /// profile, contact, information and LogoutCommand items. The guest menu shows a resource-bound
    /// title, then sign-up, contact and information items in guest styling; contact and information
    /// share handlers across both menus.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var rootGrid = new Grid { ClipToBounds = false };
        Content = rootGrid;

        ContentGrid = Register(nameScope, "ContentGrid", new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(72, GridUnitType.Pixel)),
                new RowDefinition(new GridLength(1, GridUnitType.Star))
            },
            Margin = new Thickness(20),
            ClipToBounds = false
        });
        rootGrid.Children.Add(ContentGrid);

        var headerGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(headerGrid, 0);
        ContentGrid.Children.Add(headerGrid);

        headerGrid.Children.Add(new Path
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 94,
            Height = 56,
            Stretch = Stretch.Fill,
            Fill = AccentBrush,
            Data = Geometry.Parse(LogoGeometry)
        });

        var tabs = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 0
        };
        headerGrid.Children.Add(tabs);

        var devicesTab = new Grid { Width = 117, Height = 56 };
        DevicesSelectedBg = Register(nameScope, "DevicesSelectedBg", CreateTabBackground(117, SelectedTabBrush, true));
        devicesTab.Children.Add(DevicesSelectedBg);
        DevicesHoverBg = Register(nameScope, "DevicesHoverBg", CreateTabBackground(117, HoverTabBrush, false));
        devicesTab.Children.Add(DevicesHoverBg);
        DevicesTabButton = Register(nameScope, "DevicesTabButton", CreateTabButton(117, "HomeView_Tab_Devices"));
        DevicesTabButton.Click += OnDevicesTabClick;
        DevicesTabButton.PointerEntered += OnDevicesTabPointerEntered;
        DevicesTabButton.PointerExited += OnDevicesTabPointerExited;
        devicesTab.Children.Add(DevicesTabButton);
        tabs.Children.Add(devicesTab);

        var gamesTab = new Grid { Width = 100, Height = 56 };
        GamesHoverBg = Register(nameScope, "GamesHoverBg", CreateTabBackground(100, HoverTabBrush, false));
        gamesTab.Children.Add(GamesHoverBg);
        GamesTabButton = Register(nameScope, "GamesTabButton", CreateTabButton(100, "HomeView_Tab_Games"));
        gamesTab.Children.Add(GamesTabButton);
        tabs.Children.Add(gamesTab);

        var statisticsTab = new Grid { Width = 144, Height = 56 };
        StatisticsHoverBg = Register(nameScope, "StatisticsHoverBg", CreateTabBackground(144, HoverTabBrush, false));
        statisticsTab.Children.Add(StatisticsHoverBg);
        StatisticsTabButton = Register(nameScope, "StatisticsTabButton", CreateTabButton(144, "HomeView_Tab_Statistics"));
        statisticsTab.Children.Add(StatisticsTabButton);
        tabs.Children.Add(statisticsTab);

        var supportedDevicesTab = new Grid { Width = 250, Height = 56 };
        SupportedDevicesSelectedBg = Register(nameScope, "SupportedDevicesSelectedBg", CreateTabBackground(250, SelectedTabBrush, false));
        supportedDevicesTab.Children.Add(SupportedDevicesSelectedBg);
        SupportedDevicesHoverBg = Register(nameScope, "SupportedDevicesHoverBg", CreateTabBackground(250, HoverTabBrush, false));
        supportedDevicesTab.Children.Add(SupportedDevicesHoverBg);
        SupportedDevicesTabButton = Register(nameScope, "SupportedDevicesTabButton", CreateTabButton(250, "HomeView_Tab_SupportedDevices"));
        SupportedDevicesTabButton.Click += OnSupportedDevicesTabClick;
        SupportedDevicesTabButton.PointerEntered += OnSupportedDevicesTabPointerEntered;
        SupportedDevicesTabButton.PointerExited += OnSupportedDevicesTabPointerExited;
        supportedDevicesTab.Children.Add(SupportedDevicesTabButton);
        tabs.Children.Add(supportedDevicesTab);

        var toolbar = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        headerGrid.Children.Add(toolbar);

        SearchButton = Register(nameScope, "SearchButton", CreateToolbarButton(false));
        var searchContent = new Grid { Width = 56, Height = 56 };
        SearchBg = Register(nameScope, "SearchBg", CreateFrame(SelectedTabBrush));
        searchContent.Children.Add(SearchBg);
        searchContent.Children.Add(CreateCenteredIcon(24, 24, SearchIconGeometry));
        SearchButton.Content = searchContent;
        toolbar.Children.Add(SearchButton);

        HelpButton = Register(nameScope, "HelpButton", CreateToolbarButton(false));
        HelpButton.Bind(IsVisibleProperty, new Binding("IsGuest"));
        var helpContent = new Grid { Width = 56, Height = 56 };
        HelpBg = Register(nameScope, "HelpBg", CreateFrame(SelectedTabBrush));
        helpContent.Children.Add(HelpBg);
        helpContent.Children.Add(CreateCenteredIcon(23, 27, HelpIconGeometry));
        HelpButton.Content = helpContent;
        toolbar.Children.Add(HelpButton);

        NotifButton = Register(nameScope, "NotifButton", CreateToolbarButton(true));
        NotifButton.Bind(Button.CommandProperty, new Binding("ToggleNotificationsCommand"));
        var notifContent = new Canvas { Width = 56, Height = 56 };
        NotifBg = Register(nameScope, "NotifBg", CreateFrame(SelectedTabBrush));
        notifContent.Children.Add(NotifBg);
        notifContent.Children.Add(new Path { Fill = AccentBrush, Data = Geometry.Parse(BellIconGeometry) });
        var badgeText = new TextBlock
        {
            Foreground = WhiteBrush,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("UnreadNotificationsCount"));
        BindResource(badgeText, TextBlock.FontFamilyProperty, PixelFontKey);
        var badge = new Border
        {
            Width = 20,
            Height = 20,
            Background = BadgeBrush,
            Child = badgeText
        };
        Canvas.SetLeft(badge, 36);
        Canvas.SetTop(badge, 0);
        badge.Bind(IsVisibleProperty, new Binding("HasUnreadNotifications"));
        notifContent.Children.Add(badge);
        NotifButton.Content = notifContent;
        toolbar.Children.Add(NotifButton);

        SettingsButton = Register(nameScope, "SettingsButton", CreateToolbarButton(true));
        SettingsButton.Click += OnSettingsButtonClick;
        var settingsContent = new Grid { Width = 56, Height = 56 };
        SettingsBg = Register(nameScope, "SettingsBg", CreateFrame(SelectedTabBrush));
        settingsContent.Children.Add(SettingsBg);
        settingsContent.Children.Add(CreateCenteredIcon(24, 24, SettingsIconGeometry));
        SettingsButton.Content = settingsContent;
        toolbar.Children.Add(SettingsButton);

        ProfileButton = Register(nameScope, "ProfileButton", CreateToolbarButton(true));
        ProfileButton.Click += OnProfileButtonClick;
        ProfileButton.Bind(IsVisibleProperty, new Binding("IsGuest") { Converter = BoolConverters.Not });
        var profileContent = new Canvas { Width = 56, Height = 56 };
        ProfileBg = Register(nameScope, "ProfileBg", CreateFrame(AccentBrush));
        profileContent.Children.Add(ProfileBg);
        var avatar = CreateFrame(null);
        avatar.Bind(IsVisibleProperty, new Binding("HasAvatar"));
        RenderOptions.SetBitmapInterpolationMode(avatar, BitmapInterpolationMode.HighQuality);
        avatar.Bind(Shape.FillProperty, new Binding("AvatarImage") { Converter = AvatarBrushConverter });
        profileContent.Children.Add(avatar);
        var avatarFallback = new Path
        {
            Fill = WhiteBrush,
            Data = Geometry.Parse(ProfileFallbackGeometry)
        };
        avatarFallback.Bind(IsVisibleProperty, new Binding("HasAvatar") { Converter = BoolConverters.Not });
        profileContent.Children.Add(avatarFallback);
        ProfileButton.Content = profileContent;
        toolbar.Children.Add(ProfileButton);

        GuestButton = Register(nameScope, "GuestButton", CreateToolbarButton(true));
        GuestButton.Click += OnGuestButtonClick;
        GuestButton.Bind(IsVisibleProperty, new Binding("IsGuest"));
        var guestContent = new Canvas { Width = 56, Height = 56, IsHitTestVisible = false };
        GuestBg = Register(nameScope, "GuestBg", CreateFrame(GuestBrush));
        guestContent.Children.Add(GuestBg);
        guestContent.Children.Add(new Path { Fill = WhiteBrush, Data = Geometry.Parse(GuestIconGeometry) });
        GuestButton.Content = guestContent;
        toolbar.Children.Add(GuestButton);

        DevicesSection = Register(nameScope, "DevicesSection", new ScrollViewer
        {
            ClipToBounds = false,
            AllowAutoHide = false,
            Margin = new Thickness(-20, 14, -44, -20),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Grid.SetRow(DevicesSection, 1);
        DevicesSection.Classes.Add("pgScrollViewer");
        var verticalScrollBarStyle = new Style(x => x.OfType<ScrollBar>().Class(":vertical"));
        verticalScrollBarStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(10, 10, 10, 0)));
        DevicesSection.Styles.Add(verticalScrollBarStyle);

        var cards = new ItemsControl
        {
            ClipToBounds = false,
            Margin = new Thickness(0, 10, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(BuildDevicesPanel)
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
        cards.DataTemplates.Add(new FuncDataTemplate<SingleCardViewModel>((_, _) => BuildSingleCard()));
        cards.DataTemplates.Add(new FuncDataTemplate<DoubleCardViewModel>((_, _) => BuildDoubleCard()));
        cards.DataTemplates.Add(new FuncDataTemplate<InactiveDeviceCardViewModel>((_, _) => BuildInactiveCard()));
        cards.DataTemplates.Add(new FuncDataTemplate<AddDeviceCardViewModel>((_, _) => BuildAddDeviceCard()));
        DevicesSection.Content = cards;
        ContentGrid.Children.Add(DevicesSection);

        SupportedDevicesSection = Register(nameScope, "SupportedDevicesSection", new SupportedDevicesView { IsVisible = false });
        Grid.SetRow(SupportedDevicesSection, 1);
        ContentGrid.Children.Add(SupportedDevicesSection);

        var profileMenu = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var userNameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = MenuHeaderBrush,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily(MenuFontFamily),
            FontWeight = FontWeight.Normal,
            FontSize = 16
        };
        userNameText.Bind(TextBlock.TextProperty, new Binding("UserName"));
        userNameText.Bind(ToolTip.TipProperty, new Binding("UserName"));
        profileMenu.Children.Add(new Border
        {
            Height = 44,
            Padding = new Thickness(24, 0, 16, 0),
            Child = userNameText
        });
        var profileItem = CreateMenuItem(MenuProfileIconGeometry, "HomeView_ProfileMenu_Profile", false);
        profileItem.Click += OnProfileMenuProfileClick;
        profileMenu.Children.Add(profileItem);
        var contactUsItem = CreateMenuItem(MenuContactIconGeometry, "HomeView_Menu_ContactUs", false);
        contactUsItem.Click += OnMenuContactUsClick;
        profileMenu.Children.Add(contactUsItem);
        var informationItem = CreateMenuItem(MenuInformationIconGeometry, "HomeView_Menu_Information", false);
        informationItem.Click += OnMenuInformationClick;
        profileMenu.Children.Add(informationItem);
        var logOutItem = CreateMenuItem(MenuLogOutIconGeometry, "HomeView_ProfileMenu_LogOut", false);
        logOutItem.Bind(Button.CommandProperty, new Binding("LogoutCommand"));
        profileMenu.Children.Add(logOutItem);

        ProfilePopup = Register(nameScope, "ProfilePopup", CreateMenuPopup(ProfileButton, profileMenu));
        rootGrid.Children.Add(ProfilePopup);

        var guestMenu = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        var guestTitle = new TextBlock
        {
            Foreground = MenuHeaderBrush,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily(MenuFontFamily),
            FontWeight = FontWeight.SemiBold,
            FontSize = 18,
            LineHeight = 24
        };
        BindResource(guestTitle, TextBlock.TextProperty, "HomeView_GuestMenu_Title");
        guestMenu.Children.Add(new Border
        {
            Height = 44,
            Padding = new Thickness(16, 0, 16, 0),
            Child = guestTitle
        });
        var signUpItem = CreateMenuItem(MenuSignUpIconGeometry, "HomeView_GuestMenu_SignUp", true);
        signUpItem.Click += OnGuestMenuSignUpClick;
        guestMenu.Children.Add(signUpItem);
        var guestContactUsItem = CreateMenuItem(MenuContactIconGeometry, "HomeView_Menu_ContactUs", true);
        guestContactUsItem.Click += OnMenuContactUsClick;
        guestMenu.Children.Add(guestContactUsItem);
        var guestInformationItem = CreateMenuItem(MenuInformationIconGeometry, "HomeView_Menu_Information", true);
        guestInformationItem.Click += OnMenuInformationClick;
        guestMenu.Children.Add(guestInformationItem);

        GuestPopup = Register(nameScope, "GuestPopup", CreateMenuPopup(GuestButton, guestMenu));
        rootGrid.Children.Add(GuestPopup);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Turns the bound AvatarImage into a fill. Any IImageBrushSource becomes a centered ImageBrush
    /// with UniformToFill, scaled until it covers the frame, so a wide image is cropped equally at
    /// left and right. Any other value, null included, yields a null brush, and the avatar frame
    /// paints nothing.
    /// </summary>
    private static readonly IValueConverter AvatarBrushConverter = new FuncValueConverter<object?, IBrush?>(value =>
        value is IImageBrushSource source
            ? new ImageBrush
            {
                Source = source,
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            }
            : null);

    /// <summary>
    /// Sets the element's Name and records it in the scope under the same string, returning the
    /// element so a creation expression can be registered and assigned in one step.
    /// </summary>
    private static T Register<T>(INameScope nameScope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds to the resource observable rather than reading the value once, so the property updates
    /// whenever the resource under the key changes or becomes reachable after the control is
    /// attached.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Tries the view's own resource lookup first and falls back to the application's resources.
    /// The fallback matters while InitializeComponent runs, before the view is attached to a tree
    /// that could supply the resource. Returns null if neither has a Geometry under the key.
    /// </summary>
    private Geometry? FindFrameGeometry()
    {
        return this.FindResource(FrameGeometryKey) as Geometry ?? Application.Current?.FindResource(FrameGeometryKey) as Geometry;
    }

    /// <summary>
    /// The geometry is resolved once when the frame is built, not bound, so a later change to the
    /// resource does not reach existing frames, and with a null geometry the frame draws nothing. A
    /// null fill leaves the fill to be bound later, as the avatar does.
    /// </summary>
    private Path CreateFrame(IBrush? fill)
    {
        return new Path { Data = FindFrameGeometry(), Fill = fill };
    }

    /// <summary>
    /// Builds a 56-pixel-high parallelogram whose sides lean by 15 pixels: for width 117 the
    /// corners are (0,56), (15,0), (117,0) and (102,56). The height matches the tab grid's fixed
    /// 56.
    /// </summary>
    private static Polygon CreateTabBackground(double width, IBrush fill, bool isVisible)
    {
        return new Polygon
        {
            Points = new[] { new Point(0, 56), new Point(15, 0), new Point(width, 0), new Point(width - 15, 56) },
            Fill = fill,
            IsVisible = isVisible
        };
    }

    /// <summary>
    /// The label's text and font both come from resources, so they follow resource changes; the tab
    /// and linkButton classes leave the rest of the look to styles matched by those names.
    /// </summary>
    private static Button CreateTabButton(double width, string textKey)
    {
        var text = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Normal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(text, TextBlock.TextProperty, textKey);
        BindResource(text, TextBlock.FontFamilyProperty, PixelFontKey);
        text.Classes.Add("tab");

        var button = new Button
        {
            Width = width,
            Height = 56,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = text
        };
        button.Classes.Add("linkButton");
        return button;
    }

    /// <summary>
    /// Clears border and padding and sets a fully transparent background, so the 56×56 content
    /// fills the button; handCursor only changes the pointer cursor.
    /// </summary>
    private static Button CreateToolbarButton(bool handCursor)
    {
        var button = new Button
        {
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        if (handCursor)
            button.Cursor = new Cursor(StandardCursorType.Hand);
        return button;
    }

    /// <summary>
    /// Draws a path into a fixed box with Uniform stretch, centered in its 56×56 cell, so a 24×24
    /// search icon leaves 16 pixels on each side. Uniform keeps the path's aspect ratio even where
    /// the box differs from it.
    /// </summary>
    private static Path CreateCenteredIcon(double width, double height, string geometry)
    {
        return new Path
        {
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            Fill = AccentBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse(geometry)
        };
    }

    /// <summary>
    /// Each item is a horizontal row of a 20×20 icon and a resource-bound label inside a button
    /// with the profileMenuItem class.
    /// </summary>
    private static Button CreateMenuItem(string iconGeometry, string textKey, bool isGuestMenu)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(8, 0, 8, 0)
        };
        content.Children.Add(new Path
        {
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            Fill = MenuIconBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse(iconGeometry)
        });

        var text = new TextBlock
        {
            Foreground = WhiteBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(text, TextBlock.TextProperty, textKey);
        // Guest items get a fixed Segoe UI SemiBold 16/24 label and a fixed 44-pixel button
        // height; profile items leave font and height to the profileMenuItem styles.
        if (isGuestMenu)
        {
            text.FontFamily = new FontFamily(MenuFontFamily);
            text.FontWeight = FontWeight.SemiBold;
            text.FontSize = 16;
            text.LineHeight = 24;
        }
        content.Children.Add(text);

        var button = new Button { Content = content };
        button.Classes.Add("profileMenuItem");
        if (isGuestMenu)
            button.Height = 44;
        return button;
    }

    /// <summary>
    /// Draws the menu's black backdrop with two cut corners from three columns of 16, star and 16
    /// pixels; the center column is fully filled.
    /// </summary>
    private static Grid CreateMenuBackground()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(16, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(16, GridUnitType.Pixel))
            }
        };

        // The left column fills all but its bottom 16 pixels, where the triangle (16,16), (0,0),
        // (16,0) covers only the upper-right half, leaving the bottom-left corner cut diagonally.
        var leftFill = new Rectangle { Fill = MenuBackgroundBrush, Margin = new Thickness(0, 0, 0, 16) };
        Grid.SetColumn(leftFill, 0);
        grid.Children.Add(leftFill);

        var leftCorner = new Path
        {
            Fill = MenuBackgroundBrush,
            VerticalAlignment = VerticalAlignment.Bottom,
            Width = 16,
            Height = 16,
            Data = Geometry.Parse("M16 16 L0 0 L16 0 Z")
        };
        Grid.SetColumn(leftCorner, 0);
        grid.Children.Add(leftCorner);

        var centerFill = new Rectangle { Fill = MenuBackgroundBrush };
        Grid.SetColumn(centerFill, 1);
        grid.Children.Add(centerFill);

        // Mirror of the left side: the triangle (0,0), (16,16), (0,16) fills only the lower-left
        // half of the top cell, and rightFill starts 16 pixels down, cutting the top-right corner.
        var rightCorner = new Path
        {
            Fill = MenuBackgroundBrush,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 16,
            Height = 16,
            Data = Geometry.Parse("M0 0 L16 16 L0 16 Z")
        };
        Grid.SetColumn(rightCorner, 2);
        grid.Children.Add(rightCorner);

        var rightFill = new Rectangle { Fill = MenuBackgroundBrush, Margin = new Thickness(0, 16, 0, 0) };
        Grid.SetColumn(rightFill, 2);
        grid.Children.Add(rightFill);

        return grid;
    }

    private static Popup CreateMenuPopup(Control placementTarget, Control menu)
    {
        // The 20-pixel margin gives the 40-pixel blur of the zero-offset, accent-colored glow room
        // inside the popup's bounds, and the width is held between 204 and 280. The background is
        // added before the menu so it draws behind it.
        var panel = new Panel
        {
            MinWidth = 204,
            MaxWidth = 280,
            Margin = new Thickness(20),
            Effect = new DropShadowEffect
            {
                OffsetX = 0,
                OffsetY = 0,
                BlurRadius = 40,
                Color = Color.FromUInt32(0xFF6357FF),
                Opacity = 0.3
            }
        };
        panel.Children.Add(CreateMenuBackground());
        panel.Children.Add(menu);

        // BottomEdgeAlignedRight puts the popup below the target with right edges aligned. The
        // panel's 20-pixel margin lies inside the popup, so HorizontalOffset 21 moves the visible
        // panel's right edge 1 pixel past the target's. VerticalOffset -12 leaves the panel's top
        // 8 pixels below the target (20 - 12). Light dismiss closes the popup on a click outside
        // it.
        return new Popup
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            HorizontalOffset = 21,
            VerticalOffset = -12,
            IsLightDismissEnabled = true,
            Child = panel
        };
    }
}
