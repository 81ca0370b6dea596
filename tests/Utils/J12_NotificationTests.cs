/*
 * Checks the property-change helpers. ToggleValue wraps one or two values together with an on/off
 * flag. SetProperty in NotifyPropertyChanged and UncheckedViewModelBase raises an event only when
 * the value actually changes, using the calling property's name. ModelBase's OnPropertyChanged
 * raises on every call.
 */
using System.Collections.Generic;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J12_NotificationTests
    {
        private sealed class Model : NotifyPropertyChanged
        {
            private int m_count;

            public int Count
            {
                get => m_count;
                set => SetProperty(ref m_count, value);
            }
        }

        private sealed class ViewModel : UncheckedViewModelBase
        {
            private string m_name;

            public string Name
            {
                get => m_name;
                set => SetProperty(ref m_name, value);
            }

            /// <summary>
            /// Raises one notification for each given name, in the order given.
            /// </summary>
            public void Announce(params string[] names) => OnPropertiesChanged(names);
        }

        private sealed class PlainModel : ModelBase
        {
            public int Value
            {
                // Raises on every set, with no comparison and no stored value. The name comes from
                // the calling setter.
                set => OnPropertyChanged();
            }
        }

        [Fact]
        public void J12_ToggleValue_NotifiesAndShowsValueOnlyWhenEnabled()
        {
            // The implicit conversion from an int creates an enabled toggle, whose text is "On:5".
            ToggleValue<int> toggle = 5;
            var names = new List<string>();
            toggle.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            Assert.Equal("On:5", toggle.ToString());
            // Turning the toggle off raises IsEnabled and then VisibleValue. VisibleValue becomes
            // empty, while Value keeps 5, as the ToImmutable copy shows.
            toggle.IsEnabled = false;

            Assert.Equal(new[] { "IsEnabled", "VisibleValue" }, names);
            Assert.Equal(string.Empty, toggle.VisibleValue);
            Assert.Equal("Off", toggle.ToString());
            var back = (ToggleValue<int>)toggle.ToImmutable();
            Assert.Equal(5, back.Value);
            Assert.False(back.IsEnabled);
        }

        [Fact]
        public void J12_ToggleValue2_UpdateCloneAndText()
        {
            // A new two-value toggle starts disabled, so its text is "Off".
            var toggle = new ToggleValue<int, int>();
            Assert.Equal("Off", toggle.ToString());
            var names = new List<string>();
            toggle.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            // Update takes both values and the flag from the immutable toggle and raises
            // VisibleValue2 among its notifications.
            toggle.Update(new ImmutableToggleValue<int, int>(5, 2, true));
            // The clone is independent: setting its Value2 to 7 leaves the original at 2.
            var clone = toggle.Clone();
            clone.Value2 = 7;

            Assert.Equal("On:5:2", toggle.ToString());
            Assert.Equal("2", toggle.VisibleValue2);
            Assert.Contains("VisibleValue2", names);
            Assert.Equal(2, toggle.Value2);
        }

        [Fact]
        public void J12_SetProperty_RaisesOnlyOnChangeWithTheCallerName()
        {
            var names = new List<string>();
            var model = new Model();
            model.PropertyChanged += (s, e) => names.Add("model." + e.PropertyName);
            var viewModel = new ViewModel();
            viewModel.PropertyChanged += (s, e) => names.Add("vm." + e.PropertyName);
            var plain = new PlainModel();
            plain.PropertyChanged += (s, e) => names.Add("plain." + e.PropertyName);

            // Count is already 0 and Name is already null, so these first sets raise nothing, and
            // setting "a" a second time raises nothing either. The expected list therefore holds
            // one entry per real change, in order.
            model.Count = 0;
            model.Count = 3;
            viewModel.Name = null;
            viewModel.Name = "a";
            viewModel.Name = "a";
            viewModel.Announce("X", "Y");
            plain.Value = 1;

            Assert.Equal(new[] { "model.Count", "vm.Name", "vm.X", "vm.Y", "plain.Value" }, names);
        }
    }
}
