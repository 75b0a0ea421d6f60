/*
 * A WPF up/down number box. Its Value is clamped to the Minimum..Maximum range and rounded to one
 * decimal place, and is always shown in PART_ValueTextBox using StringFormat. The buttons add or
 * subtract Step. Keystrokes are filtered to digits and dots, and pasted text must parse as a
 * double. Typed text is committed to Value only when the box loses focus. Value binds two-way by
 * default, so a bound source receives the coerced number rather than the raw one it set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MiteZo.Resources
{
    public partial class NumericSpinner : UserControl
    {
        /// <summary>
        /// CoerceValue runs before OnValueChanged, so the callback and any binding only ever see
        /// the clamped, rounded number.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, new CoerceValueCallback(CoerceValue)));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(NumericSpinner),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(NumericSpinner),
                new PropertyMetadata(100.0));

        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register("Step", typeof(double), typeof(NumericSpinner),
                new PropertyMetadata(1.0));

        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.Register("StringFormat", typeof(string), typeof(NumericSpinner),
                new PropertyMetadata("0.0", OnStringFormatChanged));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Step
        {
            get => (double)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }

        public string StringFormat
        {
            get => (string)GetValue(StringFormatProperty);
            set => SetValue(StringFormatProperty, value);
        }

        public NumericSpinner()
        {
            InitializeComponent();
            PART_ValueTextBox.PreviewTextInput += TextBox_PreviewTextInput;
            PART_ValueTextBox.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(TextBox_Pasting));
            PART_ValueTextBox.LostFocus += TextBox_LostFocus;
            // Sets the first text on load, because OnValueChanged does not fire while Value stays
            // at its default of 0.0.
            Loaded += (s, e) => PART_ValueTextBox.Text = Value.ToString(StringFormat);
        }

        /// <summary>
        /// Clamps, then rounds. With Minimum 0 and Maximum 100, 123.46 becomes 100 and 12.37
        /// becomes 12.4. If Minimum is above Maximum, the outer Math.Max wins and the result is
        /// Minimum. Changing Minimum or Maximum does not re-coerce Value, because their metadata
        /// has no callback; only the next set of Value is clamped.
        /// </summary>
        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var spinner = (NumericSpinner)d;
            double val = (double)baseValue;

            val = Math.Max(spinner.Minimum, Math.Min(spinner.Maximum, val));
            return Math.Round(val, 1);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var spinner = (NumericSpinner)d;
            spinner.PART_ValueTextBox.Text = spinner.Value.ToString(spinner.StringFormat);
        }

        private static void OnStringFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var spinner = (NumericSpinner)d;
            spinner.PART_ValueTextBox.Text = spinner.Value.ToString(spinner.StringFormat);
        }

        /// <summary>
        /// The sum is rounded first, so Value 0.1 with Step 0.2 gives 0.3 and not
        /// 0.30000000000000004. At Maximum, coercion keeps Value at Maximum.
        /// </summary>
        private void Increment_Click(object? sender, RoutedEventArgs e)
        {
            Value = Math.Round(Value + Step, 1);
        }

        private void Decrement_Click(object? sender, RoutedEventArgs e)
        {
            Value = Math.Round(Value - Step, 1);
        }

        private void TextBox_PreviewTextInput(object? sender, TextCompositionEventArgs e)
        {
            // Each character is checked alone. A minus sign or a comma is blocked, but a second
            // dot passes and is only caught by TryParse when focus leaves.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9.]$");
        }

        /// <summary>
        /// Pasted text needs only to parse as a double after trimming. A pasted negative or
        /// out-of-range number therefore gets through here and is clamped later by coercion.
        /// Non-string data is always refused.
        /// </summary>
        private void TextBox_Pasting(object? sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string? pastedText = e.DataObject.GetData(typeof(string)) as string;
                if (!double.TryParse(pastedText?.Trim(), out _))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void TextBox_LostFocus(object? sender, RoutedEventArgs e)
        {
            // Parsable text goes through coercion: typing 250 with Maximum 100 sets Value to 100.
            // Unparsable text is replaced by the formatted current Value.
            if (double.TryParse(PART_ValueTextBox.Text, out double val))
            {
                Value = val;
            }
            else
            {
                PART_ValueTextBox.Text = Value.ToString(StringFormat);
            }
        }
    }
}
