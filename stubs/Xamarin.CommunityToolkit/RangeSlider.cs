// Stand-in for Xamarin.CommunityToolkit.UI.Views.RangeSlider: a view without a drawing of its own that
// keeps a lower and an upper value inside MinimumValue..MaximumValue, on StepValue (counted from
// MinimumValue; 0 means any value), with LowerValue <= UpperValue. A value set outside the range is
// moved into it; a value set past the other one takes the other one along (so that the value just set,
// which may come from a binding's source, is kept); a changed range moves both values into it.
// LowerValue and UpperValue bind two-way, so a test that sets them moves the setting bound to them.
using System;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class RangeSlider : View
    {
        public static readonly BindableProperty MinimumValueProperty =
            BindableProperty.Create(nameof(MinimumValue), typeof(double), typeof(RangeSlider), 0d, propertyChanged: OnRangeChanged);

        public static readonly BindableProperty MaximumValueProperty =
            BindableProperty.Create(nameof(MaximumValue), typeof(double), typeof(RangeSlider), 1d, propertyChanged: OnRangeChanged);

        public static readonly BindableProperty LowerValueProperty =
            BindableProperty.Create(nameof(LowerValue), typeof(double), typeof(RangeSlider), 0d, BindingMode.TwoWay, propertyChanged: OnLowerValueChanged, coerceValue: CoerceIntoRange);

        public static readonly BindableProperty UpperValueProperty =
            BindableProperty.Create(nameof(UpperValue), typeof(double), typeof(RangeSlider), 1d, BindingMode.TwoWay, propertyChanged: OnUpperValueChanged, coerceValue: CoerceIntoRange);

        public static readonly BindableProperty StepValueProperty =
            BindableProperty.Create(nameof(StepValue), typeof(double), typeof(RangeSlider), 0d, propertyChanged: OnRangeChanged);

        public double MinimumValue
        {
            get => (double)GetValue(MinimumValueProperty);
            set => SetValue(MinimumValueProperty, value);
        }

        public double MaximumValue
        {
            get => (double)GetValue(MaximumValueProperty);
            set => SetValue(MaximumValueProperty, value);
        }

        public double LowerValue
        {
            get => (double)GetValue(LowerValueProperty);
            set => SetValue(LowerValueProperty, value);
        }

        public double UpperValue
        {
            get => (double)GetValue(UpperValueProperty);
            set => SetValue(UpperValueProperty, value);
        }

        public double StepValue
        {
            get => (double)GetValue(StepValueProperty);
            set => SetValue(StepValueProperty, value);
        }

        private static object CoerceIntoRange(BindableObject bindable, object value) =>
            ((RangeSlider)bindable).PlaceInRange((double)value);

        private static void OnLowerValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var slider = (RangeSlider)bindable;
            if (slider.UpperValue < (double)newValue)
                slider.UpperValue = (double)newValue;
        }

        private static void OnUpperValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var slider = (RangeSlider)bindable;
            if (slider.LowerValue > (double)newValue)
                slider.LowerValue = (double)newValue;
        }

        private static void OnRangeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var slider = (RangeSlider)bindable;
            // Setting a value again runs it through CoerceIntoRange.
            slider.LowerValue = slider.LowerValue;
            slider.UpperValue = slider.UpperValue;
        }

        /// <summary>Clamps the value to the range and moves it to the nearest step.</summary>
        private double PlaceInRange(double value)
        {
            var min = MinimumValue;
            var max = MaximumValue;
            value = Math.Max(min, Math.Min(max, value));
            var step = StepValue;
            if (step > 0)
            {
                var onStep = min + Math.Round((value - min) / step) * step;
                // A value already on a step (but for rounding noise) is kept as it was given.
                if (Math.Abs(onStep - value) > step * 1e-6)
                    value = Math.Max(min, Math.Min(max, onStep));
            }
            return value;
        }
    }
}
