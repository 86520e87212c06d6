/*
 * Extends TextBlock with a read-only IsTextTrimmed flag that is recomputed whenever the rendered
 * size changes, by measuring the text at unlimited size and comparing that width with the width
 * the control actually received.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ClientSetup.WPF.Controls
{
    public class EnhancedTextBlock : TextBlock
    {
        public bool IsTextTrimmed
        {
            get { return (bool)GetValue(IsTextTrimmedProperty); }
        }

        /// <summary>
        /// The property is registered read-only, so it can only be changed by passing this key to
        /// SetValue.
        /// </summary>
        public static readonly DependencyPropertyKey IsTextTrimmedKey = DependencyProperty.RegisterReadOnly(
            "IsTextTrimmed", typeof(bool), typeof(EnhancedTextBlock),
            new PropertyMetadata(false));

        public static readonly DependencyProperty IsTextTrimmedProperty = IsTextTrimmedKey.DependencyProperty;

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // this seems to be a quite performant way to determine if the text is trimmed, although it's kind of a hack.
            SetIsTextTrimmed();
        }

        private static FieldInfo _firstLineField = typeof(TextBlock).GetField("_firstLine", BindingFlags.NonPublic | BindingFlags.Instance);
        private static PropertyInfo _lineMetricsWidthProperty = _firstLineField.FieldType.GetProperty("Width", BindingFlags.NonPublic | BindingFlags.Instance);

        private void SetIsTextTrimmed()
        {
            // With no trimming mode set, the flag is reported false whatever the widths are.
            if (TextTrimming == TextTrimming.None)
            {
                SetValue(IsTextTrimmedKey, false);
            }
            else
            {
                // Measuring against infinite space makes DesiredSize the full width the text
                // needs, so text needing 250 in a control 200 wide sets the flag true.
                Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                double actualTextWidth = DesiredSize.Width;
                SetValue(IsTextTrimmedKey, actualTextWidth > ActualWidth);
            }
        }
    }
}
