/*
 * Builds Reactor text and auto-suggest boxes whose native Text stays in step, both ways, with a
 * caller-held string. Every render's Set callback calls Apply, which keeps one TextBinding per
 * native control in an attached property. The binding is created on the first render and gets the
 * latest value and callback on later ones. Unmount runs Release, which unregisters the listener
 * and clears the property.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvdeVio.Automations;

/// <summary>Two-way text binding for Reactor text inputs.</summary>
internal static class AutomationTextInput
{
    public static TextBoxElement TextBox(string value, Action<string>? changed, string? placeholder = null, string? header = null)
        => new TextBoxElement(placeholder: placeholder) { Header = header }
            .Set(native => Apply(native, Microsoft.UI.Xaml.Controls.TextBox.TextProperty, value, changed))
            .OnUnmount(Release);

    /// <summary>
    /// The caller's callback gets text from both element handlers as well as from the binding's own
    /// listener.
    /// </summary>
    public static AutoSuggestBoxElement AutoSuggestBox(string value, Action<string>? changed)
        => new AutoSuggestBoxElement(onTextChanged: changed, onSuggestionChosen: changed)
            .Set(native => Apply(native, Microsoft.UI.Xaml.Controls.AutoSuggestBox.TextProperty, value, changed))
            .OnUnmount(Release);

    /// <summary>
    /// Holds the control's TextBinding so the same listener survives re-renders instead of being
    /// registered again each time.
    /// </summary>
    private static readonly DependencyProperty BindingProperty = DependencyProperty.RegisterAttached(
        "Binding", typeof(object), typeof(AutomationTextInput), new PropertyMetadata(null));

    private static void Apply(FrameworkElement control, DependencyProperty property, string value, Action<string>? changed)
    {
        var binding = control.GetValue(BindingProperty) as TextBinding;
        if (binding is null)
        {
            binding = new TextBinding(control, property);
            control.SetValue(BindingProperty, binding);
        }

        // The callback is replaced on every render, so a native change always reaches the most
        // recent closure.
        binding.Update(value, changed);
    }

    private static void Release(FrameworkElement control)
    {
        (control.GetValue(BindingProperty) as TextBinding)?.Dispose();
        control.ClearValue(BindingProperty);
    }

    private sealed class TextBinding : IDisposable
    {
        private readonly FrameworkElement _control;
        private readonly DependencyProperty _property;
        private Action<string>? _changed;
        private string? _value;
        private long? _token;
        private bool _writing;

        public TextBinding(FrameworkElement control, DependencyProperty property)
        {
            _control = control;
            _property = property;
            _token = control.RegisterPropertyChangedCallback(property, Changed);
        }

        public void Update(string value, Action<string>? changed)
        {
            _changed = changed;
            if (string.Equals(_value, value, StringComparison.Ordinal)) return;

            // Do not write unchanged values back: that would overwrite typing and
            // reset the native caret/selection.
            _value = value;
            // Setting the property raises Changed synchronously; this flag makes Changed ignore
            // that echo so the caller is not told about its own value.
            _writing = true;
            try
            {
                if (!string.Equals((string?)_control.GetValue(_property), value, StringComparison.Ordinal))
                    _control.SetValue(_property, value);
            }
            finally
            {
                _writing = false;
            }
        }

        private void Changed(DependencyObject sender, DependencyProperty property)
        {
            // Ignores the echo of our own write. Otherwise a render would report back the value it
            // was just given.
            if (_writing) return;
            var current = (string?)sender.GetValue(property);
            // If the native text already equals the last known value (for example "ab" to "ab"),
            // nothing is reported.
            if (string.Equals(_value, current, StringComparison.Ordinal)) return;
            _value = current;
            _changed?.Invoke(current!);
        }

        /// <summary>
        /// Unregisters the property callback and drops the caller's action, so later native changes
        /// no longer reach the caller.
        /// </summary>
        public void Dispose()
        {
            if (_token is { } token) _control.UnregisterPropertyChangedCallback(_property, token);
            _token = null;
            _changed = null;
        }
    }
}
