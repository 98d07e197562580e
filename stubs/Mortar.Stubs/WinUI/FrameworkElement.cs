// Stand-in for the few WinUI types that MainPage calls (Windows only). The host's page handler
// makes a FrameworkElement its platform view and delivers key presses through RaiseKeyDown.
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Microsoft.UI.Xaml
{
    public enum FocusState
    {
        Programmatic = 3,
    }

    public class FrameworkElement
    {
        public event KeyEventHandler? KeyDown;
        public bool IsTabStop { get; set; }
        public double MinHeight { get; set; }
        public double Height { get; set; }
        public ManipulationModes ManipulationMode { get; set; }
        public IDictionary<object, object> Resources { get; } = new Dictionary<object, object>();

        public bool Focus(FocusState value) => true;

        /// <summary>The host's way to press a key on this element; true when a handler took it.</summary>
        public bool RaiseKeyDown(VirtualKey key)
        {
            var e = new KeyRoutedEventArgs(key);
            KeyDown?.Invoke(this, e);
            return e.Handled;
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class Control : FrameworkElement;

    public class Slider : Control
    {
        public bool IsFocusEngagementEnabled { get; set; }
        public bool IsThumbToolTipEnabled { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public sealed class KeyRoutedEventArgs(VirtualKey key) : EventArgs
    {
        public VirtualKey Key { get; } = key;
        public bool Handled { get; set; }
    }

    [Flags]
    public enum ManipulationModes : uint
    {
        TranslateX = 1,
        System = 0x10000,
    }
}

namespace Windows.System
{
    /// <summary>The keys MainPage handles, with Windows' own values.</summary>
    public enum VirtualKey
    {
        Enter = 13,
        Space = 32,
        PageUp = 33,
        PageDown = 34,
        Left = 37,
        Up = 38,
        Right = 39,
        Down = 40,
        R = 82,
        Add = 107,
        Subtract = 109,
    }
}
