/*
 * Setting the DarkCaption attached property on a Window creates a CaptionState that calls DWM to
 * request dark mode and set caption and text colors. It reapplies these once the window handle
 * exists and whenever high contrast changes. Clearing the property, or closing the window,
 * unsubscribes the state. DarkCaptionApplied reports whether the last attempt fully succeeded.
 */
using System.Windows;
using System.Windows.Interop;

namespace BelriRel.App;

/// <summary>
/// Applies native Windows dark chrome without replacing the window's
/// WPF styles. The title colors come from the window's brushes,
/// and high contrast falls back to Windows.
/// </summary>
public static class WindowAppearance
{
    /// <summary>
    /// Returns an HRESULT. Set treats any non-negative value as success.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr handle,
        int attribute,
        ref int value,
        int size);

    public static readonly DependencyProperty DarkCaptionProperty =
        DependencyProperty.RegisterAttached(
            "DarkCaption",
            typeof(bool),
            typeof(WindowAppearance),
            new PropertyMetadata(false, OnDarkCaptionChanged));

    /// <summary>
    /// The key stays private, so only CaptionState can write DarkCaptionApplied, and bindings can
    /// only read it.
    /// </summary>
    private static readonly DependencyPropertyKey DarkCaptionAppliedKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "DarkCaptionApplied",
            typeof(bool),
            typeof(WindowAppearance),
            new PropertyMetadata(false));

    public static readonly DependencyProperty DarkCaptionAppliedProperty =
        DarkCaptionAppliedKey.DependencyProperty;

    /// <summary>
    /// Holds each window's current CaptionState, so a later change to DarkCaption can find it and
    /// tear it down.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(CaptionState),
            typeof(WindowAppearance));

    public static bool GetDarkCaption(DependencyObject window) =>
        (bool)window.GetValue(DarkCaptionProperty);

    public static void SetDarkCaption(DependencyObject window, bool value) =>
        window.SetValue(DarkCaptionProperty, value);

    public static bool GetDarkCaptionApplied(DependencyObject window) =>
        (bool)window.GetValue(DarkCaptionAppliedProperty);

    private static void OnDarkCaptionChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        // Only windows on build 22000 or later are handled. Elsewhere nothing is applied and
        // DarkCaptionApplied stays false.
        if (sender is not Window window ||
            !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return;
        }

        // The old state has its attributes reset and is unsubscribed before any replacement, so
        // two states never handle the same window.
        if (window.GetValue(StateProperty) is CaptionState existing)
        {
            existing.Reset();
            existing.Dispose();
            window.ClearValue(StateProperty);
        }

        if ((bool)args.NewValue)
            window.SetValue(StateProperty, new CaptionState(window));
    }

    private sealed class CaptionState : IDisposable
    {
        private readonly Window _window;
        private bool _disposed;

        public CaptionState(Window window)
        {
            _window = window;
            // Apply in the constructor fails quietly when the handle does not exist yet, and
            // SourceInitialized runs it again once it does.
            window.SourceInitialized += OnSourceInitialized;
            window.Closed += OnClosed;
            // This static event keeps the state alive until Dispose removes the handler.
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            Apply();
        }

        private void OnSourceInitialized(object? sender, EventArgs args) => Apply();

        private void OnClosed(object? sender, EventArgs args) => Dispose();

        private void OnSystemParametersChanged(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(SystemParameters.HighContrast))
                return;

            // The static event may be raised off the UI thread, so Apply is sent to the window's
            // dispatcher.
            if (_window.Dispatcher.CheckAccess())
                Apply();
            else
                _window.Dispatcher.BeginInvoke(new Action(Apply));
        }

        private void Apply()
        {
            if (_disposed)
                return;

            // In high contrast the attributes are returned to system defaults, so Windows draws
            // the caption.
            if (SystemParameters.HighContrast)
            {
                Reset();
                return;
            }

            var dark = Set(20, 1); // DWMWA_USE_IMMERSIVE_DARK_MODE
            var captionColor = Set(35, ColorReference(_window.Background, 0x00161411)); // DWMWA_CAPTION_COLOR
            var textColor = Set(36, ColorReference(_window.Foreground, 0x00F6F5F1)); // DWMWA_TEXT_COLOR
            // True only if all three DWM calls succeeded.
            _window.SetValue(DarkCaptionAppliedKey, dark && captionColor && textColor);
        }

        public void Reset()
        {
            Set(20, 0);
            // -1, with all bits set, is the DWM value for the default color.
            Set(35, -1);
            Set(36, -1);
            _window.SetValue(DarkCaptionAppliedKey, false);
        }

        private bool Set(int attribute, int value)
        {
            var handle = new WindowInteropHelper(_window).Handle;
            // There is no handle before SourceInitialized, so the call is skipped and reported as
            // not applied.
            if (handle == IntPtr.Zero)
                return false;
            var result = DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int));
            return result >= 0;
        }

        /// <summary>
        /// Packs the color as COLORREF 0x00BBGGRR and drops alpha. For example, R=0x20, G=0x40,
        /// B=0x60 gives 0x00604020. Non-solid brushes use the fallback.
        /// </summary>
        private static int ColorReference(System.Windows.Media.Brush brush, int fallback)
        {
            if (brush is not System.Windows.Media.SolidColorBrush solid)
                return fallback;
            var color = solid.Color;
            return color.R | (color.G << 8) | (color.B << 16);
        }

        /// <summary>
        /// Idempotent. It only unsubscribes and leaves the window's DWM attributes as they are,
        /// which is why the caller runs Reset first when needed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _window.SourceInitialized -= OnSourceInitialized;
            _window.Closed -= OnClosed;
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        }
    }
}
