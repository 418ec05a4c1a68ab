/*
 * Avalonia control that shows a label and a value and copies the value to the clipboard through
 * ClipboardHelper, then swaps the copy button for a checkmark for one second. The named child
 * controls are looked up in OnLoaded, so monospace styling and copy feedback do nothing until the
 * control has loaded. One DispatcherTimer field is shared by ShowCopyFeedback, the tick handler
 * and Dispose.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Perceptron.Helpers;

namespace Perceptron.Views.Controls
{
    /// <summary>
    /// A field that displays a label and value with a copy-to-clipboard button on hover.
    /// </summary>
    public partial class CopyableField : UserControl, IDisposable
    {
        /// <summary>
        /// Holds at most one live feedback timer. A new one is created on each successful copy, and
        /// Dispose sets it back to null.
        /// </summary>
        private DispatcherTimer? _checkmarkTimer;
        private Button? _copyButton;
        private PathIcon? _checkIcon;
        private TextBlock? _valueText;
        private bool _disposed;

        /// <summary>
        /// Gets or sets the label text displayed above or beside the value.
        /// </summary>
        public string Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        /// <summary>
        /// Gets or sets the value text that will be copied to the clipboard.
        /// </summary>
        public string Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the value should be displayed in monospace font.
        /// Use this for IP addresses, URLs, or other technical values.
        /// </summary>
        public bool IsMonospace
        {
            get => GetValue(IsMonospaceProperty);
            set => SetValue(IsMonospaceProperty, value);
        }

        public static readonly StyledProperty<string> LabelProperty =
            AvaloniaProperty.Register<CopyableField, string>(nameof(Label), string.Empty);

        public static readonly StyledProperty<string> ValueProperty =
            AvaloniaProperty.Register<CopyableField, string>(nameof(Value), string.Empty);

        public static readonly StyledProperty<bool> IsMonospaceProperty =
            AvaloniaProperty.Register<CopyableField, bool>(nameof(IsMonospace), false);

        public CopyableField()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only IsMonospace needs code here. A change that arrives before OnLoaded finds _valueText
        /// null and is applied later by OnLoaded.
        /// </summary>
        protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            
            if (change.Property == IsMonospaceProperty)
            {
                UpdateMonospaceClass();
            }
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            
            // Find controls
            _valueText = this.FindControl<TextBlock>("ValueText");
            _copyButton = this.FindControl<Button>("CopyButton");
            _checkIcon = this.FindControl<PathIcon>("CheckIcon");
            
            // Applies IsMonospace values set before load, which UpdateMonospaceClass could not
            // apply then because no TextBlock had been found.
            UpdateMonospaceClass();
        }

        private void UpdateMonospaceClass()
        {
            if (_valueText != null)
            {
                if (IsMonospace)
                {
                    _valueText.Classes.Add("monospace");
                }
                else
                {
                    _valueText.Classes.Remove("monospace");
                }
            }
        }

        /// <summary>
        /// An async void click handler. A null or empty Value never reaches the clipboard, and the
        /// checkmark appears only when the helper reports success.
        /// </summary>
        private async void OnCopyClick(object? sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(Value))
                return;

            var success = await ClipboardHelper.SetTextAsync(Value);
            if (success)
            {
                ShowCopyFeedback();
            }
        }

        /// <summary>
        /// If either named control was not found, nothing becomes visible or hidden and no timer
        /// starts.
        /// </summary>
        private void ShowCopyFeedback()
        {
            // Swap icon from copy to checkmark
            if (_copyButton == null || _checkIcon == null)
                return;

            _copyButton.IsVisible = false;
            _checkIcon.IsVisible = true;

            // Reset timer
            if (_checkmarkTimer != null)
            {
                _checkmarkTimer.Stop();
                _checkmarkTimer.Tick -= OnCheckmarkTimerTick;
            }
            _checkmarkTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _checkmarkTimer.Tick += OnCheckmarkTimerTick;
            _checkmarkTimer.Start();
        }

        private void OnCheckmarkTimerTick(object? sender, EventArgs e)
        {
            // Stopping here makes each timer tick only once.
            _checkmarkTimer?.Stop();

            // Restore copy icon
            if (_checkIcon != null)
            {
                _checkIcon.IsVisible = false;
            }

            if (_copyButton != null)
            {
                _copyButton.IsVisible = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (_disposed)
                return;

            // The timer is a managed object, so it is released only on the disposing path.
            if (disposing)
            {
                if (_checkmarkTimer != null)
                {
                    _checkmarkTimer.Stop();
                    _checkmarkTimer.Tick -= OnCheckmarkTimerTick;
                    _checkmarkTimer = null;
                }
            }

            _disposed = true;
        }
    }
}
