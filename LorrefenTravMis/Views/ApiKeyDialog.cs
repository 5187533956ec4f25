/*
 * Builds the API key dialog in code and shows it modally. Prompt moves the call onto the
 * application dispatcher, and ShowDialog blocks until the window closes; PromptInternal then reads
 * resultKey. TryConnect trims the input and runs the validate callback on a worker task. Back on
 * the dispatcher, it either stores the key and closes the window, or re-enables the controls and
 * shows the returned message. resultKey is set only on success, so Cancel or the window's close
 * button makes Prompt return null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace Lorrefen.TravMis.Views
{
    /// <summary>
    /// Modal dialog for entering the organization API key.
    /// The key is checked with the supplied validation callback before the dialog closes.
    /// </summary>
    internal class ApiKeyDialog : Window
    {
        /// <summary>
        /// An empty string also counts as success because the check is IsNullOrEmpty. An exception
        /// thrown by the callback is turned into a "Validation failed:" message rather than
        /// escaping.
        /// </summary>
        private readonly Func<string, string> validate; // returns null on success, error message on failure
        private readonly TextBox keyInput;
        private readonly TextBlock errorText;
        private readonly RadButton okBtn;
        private readonly RadButton cancelBtn;
        /// <summary>
        /// Written only on the UI thread, by the Cancel handler or TryConnect's dispatcher
        /// callback. PromptInternal reads it after ShowDialog returns.
        /// </summary>
        private string resultKey;

        public ApiKeyDialog(Func<string, string> validate, string pcc, string intro)
        {
            this.validate = validate;

            Title = string.IsNullOrEmpty(pcc)
                ? "Lorrefen Agency - Enter API Key"
                : "Lorrefen Agency - Enter API Key for PCC " + pcc;
            Width = 460;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            StackPanel root = new StackPanel { Margin = new Thickness(20) };

            // Intro text
            var introText = intro;
            if (string.IsNullOrEmpty(introText))
                introText = "Enter your organization API key.\nYou can get this from your administrator.";
            // The PCC line is prepended to the default text and to a caller-supplied intro alike,
            // so pcc "AB1" gives "PCC: AB1" on the first line.
            if (!string.IsNullOrEmpty(pcc))
                introText = "PCC: " + pcc + "\n" + introText;
            root.Children.Add(new TextBlock
            {
                Text = introText,
                Margin = new Thickness(0, 0, 0, 12),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });

            // Input box
            keyInput = new TextBox
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Return follows the same path as Connect. While a validation runs the box is
            // disabled, so it gets no key input and cannot start a second one.
            keyInput.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                    TryConnect();
            };
            root.Children.Add(keyInput);

            // Error text
            errorText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(errorText);

            // Buttons (flat, dark primary)
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            cancelBtn = new RadButton
            {
                Content = "Cancel",
                MinWidth = 92,
                Height = 32,
                Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Clearing resultKey ensures PromptInternal reports a cancel as null.
            cancelBtn.Click += (s, e) => { resultKey = null; Close(); };

            okBtn = new RadButton
            {
                Content = "Connect",
                MinWidth = 92,
                Height = 32,
                Padding = new Thickness(16, 6, 16, 6)
            };
            okBtn.Click += (s, e) => TryConnect();

            // Both styles replace the button template. The Padding set above reaches the content
            // only through the template's Padding-to-Margin binding.
            StyleSecondary(cancelBtn);
            StylePrimary(okBtn);

            buttonPanel.Children.Add(cancelBtn);
            buttonPanel.Children.Add(okBtn);
            root.Children.Add(buttonPanel);

            Content = root;

            // Focus is deferred to Loaded because the window is not yet shown while the
            // constructor runs.
            Loaded += (s, e) => keyInput.Focus();
        }

        private void TryConnect()
        {
            // Trim turns whitespace-only input into an empty string, so it hits the error below
            // without calling validate.
            var key = keyInput.Text?.Trim();
            if (string.IsNullOrEmpty(key))
            {
                ShowError("Enter your API key.");
                return;
            }

            // With no callback, any non-empty trimmed key is accepted at once.
            if (validate == null)
            {
                resultKey = key;
                Close();
                return;
            }

            // Controls are disabled before the task starts, so Cancel, Connect and Return are all
            // blocked until the result comes back.
            SetBusy(true);
            Task.Run(() =>
            {
                string error;
                // Catching here keeps the task from faulting, so the dispatcher callback below
                // always runs.
                try { error = validate(key); }
                catch (Exception ex) { error = "Validation failed: " + ex.Message; }

                // Controls and Close must be touched on the UI thread, so the outcome is
                // marshalled back before any UI change.
                Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(error))
                    {
                        resultKey = key;
                        Close();
                    }
                    else
                    {
                        // Re-enabling comes first because a disabled TextBox cannot take focus.
                        // The text is then selected so the user can overwrite it.
                        SetBusy(false);
                        ShowError(error);
                        keyInput.Focus();
                        keyInput.SelectAll();
                    }
                });
            });
        }

        private void SetBusy(bool busy)
        {
            okBtn.IsEnabled = !busy;
            cancelBtn.IsEnabled = !busy;
            keyInput.IsEnabled = !busy;
            okBtn.Content = busy ? "Connecting..." : "Connect";
            // The old error is hidden only when busy starts. On failure, ShowError runs after
            // SetBusy(false) and makes it visible again.
            if (busy) errorText.Visibility = Visibility.Collapsed;
        }

        private void ShowError(string message)
        {
            errorText.Text = message;
            errorText.Visibility = Visibility.Visible;
        }

        private static void StylePrimary(RadButton b)
        {
            b.Template = BuildFlatButtonTemplate();
            b.Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x12, 0x1A));
            b.Foreground = Brushes.White;
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(0x0A, 0x12, 0x1A));
            b.BorderThickness = new Thickness(1);
            b.FontWeight = System.Windows.FontWeights.SemiBold;
        }

        private static void StyleSecondary(RadButton b)
        {
            b.Template = BuildFlatButtonTemplate();
            b.Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC));
            b.Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));
            b.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Builds a flat button template with hover and disabled opacity triggers.
        /// </summary>
        private static ControlTemplate BuildFlatButtonTemplate()
        {
            // The Border takes Background, BorderBrush and BorderThickness from the templated
            // button. That is how the colours set in StylePrimary and StyleSecondary appear.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            border.SetValue(Border.SnapsToDevicePixelsProperty, true);
            border.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty,
                new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // The button's Padding becomes the content margin; without this binding the Padding
            // values set on the buttons would have no effect.
            presenter.SetBinding(System.Windows.FrameworkElement.MarginProperty,
                new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.AppendChild(presenter);

            var template = new ControlTemplate(typeof(RadButton)) { VisualTree = border };

            // Triggers change the whole button's opacity: 0.9 under the mouse and 0.5 while
            // disabled during validation.
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(OpacityProperty, 0.9));
            template.Triggers.Add(hover);

            var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.5));
            template.Triggers.Add(disabled);

            return template;
        }

        /// <summary>
        /// Shows the dialog modally, marshalled to the UI thread.
        /// Returns the API key the user entered, or null if they cancelled.
        /// </summary>
        public static string Prompt(Func<string, string> validate, string pcc, string intro)
        {
            var app = Application.Current;
            // Without a WPF Application there is no dispatcher to show the window on, so the
            // result matches a cancel.
            if (app == null) return null;

            // On the UI thread the dialog is shown directly. From any other thread, Invoke blocks
            // that thread until the dialog closes, and the key comes back through the captured
            // result variable.
            if (app.Dispatcher.CheckAccess())
                return PromptInternal(validate, pcc, intro);

            string result = null;
            app.Dispatcher.Invoke(() => { result = PromptInternal(validate, pcc, intro); });
            return result;
        }

        private static string PromptInternal(Func<string, string> validate, string pcc, string intro)
        {
            var dlg = new ApiKeyDialog(validate, pcc, intro);
            dlg.ShowDialog();
            // A null or whitespace key is normalised to null, so callers only test for null.
            return string.IsNullOrWhiteSpace(dlg.resultKey) ? null : dlg.resultKey;
        }
    }
}
