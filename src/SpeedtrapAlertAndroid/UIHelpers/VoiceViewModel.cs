/*
 * Turns text-to-speech voices into display names and shows them as a RecyclerView list with one
 * selected voice. The adapter groups voices by locale display name and numbers each group from 1,
 * and each VoiceViewModel picks one of the static format strings by matching the Android voice
 * name. Tapping a row or checking its radio button raises the holder's Click, which the adapter
 * turns into a new Selected value, redraws of the old and new rows, and a VoiceSelection event.
 * The static formats have to be set before any view model is built, since String.Format throws on
 * a null format.
 */
using System;

using Android.Speech.Tts;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;
using System.Collections.Generic;
using System.Linq;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class VoiceViewModel : System.IComparable<VoiceViewModel>
    {
        /// <summary>
        /// The male, female and neutral formats receive {0} number, {1} language and {2} country;
        /// the default format receives {0} language and {1} country.
        /// </summary>
        public static string FemaleVoiceFormat { get; set; }
        public static string MaleVoiceFormat { get; set; }
        public static string NeutralVoiceFormat { get; set; }
        public static string DefaultVoiceFormat { get; set; }

        public string Name { get; protected set; }
        public string AndroidName { get; protected set; }
        public string LocaleInfo { get; protected set; }
        public string LocaleInfoShort { get; protected set; }
        public bool IsDefault { get; protected set; }

        public VoiceViewModel(Voice voice, int number, bool originalName)
        {
            var name = voice.Name;
            var country = voice.Locale.Country;
            var locale = voice.Locale.Language;

            AndroidName = name;
            LocaleInfo = voice.Locale.DisplayName;
            // For example "(en-US)".
            LocaleInfoShort = $"({voice.Locale.Language}-{voice.Locale.Country})";
            IsDefault = false;

            // With original names nothing is matched, so IsDefault stays false and every voice
            // uses up a number.
            if (originalName)
            {
                Name = name;
                return;
            }

            // Matches names of exactly 14 characters made of the locale language, a dash, the
            // country and "-language", ignoring case: for language en and country US,
            // "en-us-language" passes because name[2] is '-', chars 3–4 are "us" and the rest is
            // "-language".
            if (name.Length == "en-us-language".Length && name.StartsWith(locale, StringComparison.OrdinalIgnoreCase) && name[2] == '-' && String.Compare(name.Substring(3, 2), country, true) == 0 && String.Compare(name.Substring(5), "-language", true) == 0)
            {
                Name = String.Format(DefaultVoiceFormat, locale, country);
                IsDefault = true;
                return;
            }

            // "#female_" does not contain "#male_", so this test does not catch female voices and
            // the order of the two checks does not matter.
            if (name.IndexOf("#male_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Name = String.Format(MaleVoiceFormat, number, locale, country);
                return;
            }
            
            if (name.IndexOf("#female_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Name = String.Format(FemaleVoiceFormat, number, locale, country);
                return;
            }

            // Any name that matches none of the patterns gets the neutral format.
            Name = String.Format(NeutralVoiceFormat, number, locale, country);
            
        }

        public int CompareTo(VoiceViewModel other)
        {
            // Sorts by locale display name only, so two voices of one locale compare as equal.
            return LocaleInfo.CompareTo(other.LocaleInfo);
        }
    }

    public class VoiceSelectionEventArgs
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }

        public VoiceSelectionEventArgs(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }
    }

    public class VoiceViewHolder : RecyclerView.ViewHolder
    {
        public VoiceViewModel ViewModel { get; set; }
        public RadioButton Selection { get; private set; }
        public TextView Name { get; private set; }
        public TextView LocaleInfo { get; private set; }

        public event EventHandler<VoiceSelectionEventArgs> Click;


        public VoiceViewHolder(View itemView) : base(itemView)
        {
            // Null until the adapter binds an item, which the event handlers check for.
            ViewModel = null;
            Selection = itemView.FindViewById<RadioButton>(Resource.Id.VoiceSelectRadioButton);
            Name = itemView.FindViewById<TextView>(Resource.Id.VoiceSelectName);
            LocaleInfo = itemView.FindViewById<TextView>(Resource.Id.VoiceSelectLocaleInfo);

            Selection.CheckedChange += Selection_CheckedChange;
            itemView.Click += ItemView_Click;
        }

        private void Selection_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Only checking raises the event, not unchecking, so clearing the previous row's
            // button during a redraw stays silent.
            if (ViewModel != null && e.IsChecked)
            {
                // The display name is the voice name, a space and the short locale.
                RaiseClickEvent(new VoiceSelectionEventArgs(ViewModel.AndroidName, ViewModel.Name + ' ' + ViewModel.LocaleInfoShort));
            }
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                RaiseClickEvent(new VoiceSelectionEventArgs(ViewModel.AndroidName, ViewModel.Name + ' ' + ViewModel.LocaleInfoShort));
            }
        }
        private void RaiseClickEvent(VoiceSelectionEventArgs e)
        {
            // The adapter subscribes in OnCreateViewHolder, before the holder can be tapped.
            Click(this, e);
        }
    }

    public class VoiceSelectionListAdapter : RecyclerView.Adapter
    {
        private List<VoiceViewModel> ViewModel;
        private bool OriginalNames;

        public event EventHandler<VoiceSelectionEventArgs> VoiceSelection;
        public override int ItemCount { get => ViewModel.Count; }
        public string Selected { get; set; }

        public VoiceSelectionListAdapter(List<Voice> voices, bool originalNames)
        {
            OriginalNames = originalNames;

            var vm = new List<VoiceViewModel>();

            // ToLookup keeps groups in order of first appearance and voices in their input order,
            // so numbering follows the given list.
            foreach (var countryGroup in voices.ToLookup(v => v.Locale.DisplayName, v => v))
            {
                // Default voices do not advance the count: for a locale with a default voice
                // followed by two other voices, the default is built with 1 and the other two get
                // 1 and 2.
                int i = 1;
                foreach (var voice in countryGroup)
                {
                    var item = new VoiceViewModel(voice, i, originalNames);
                    vm.Add(item);
                    if (!item.IsDefault)
                    {
                        i++;
                    }
                }
            }

            ViewModel = vm;
        }

        public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var ret = new VoiceViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.VoiceSelectItem, parent, false));
            ret.Click += OnClick;
            return ret;
        }

        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            var self = holder as VoiceViewHolder;
            var vm = ViewModel[position];
            // With the item cleared, setting Checked below fires CheckedChange without raising a
            // selection.
            self.ViewModel = null;
            self.Name.Text = vm.Name;
            self.LocaleInfo.Text = vm.LocaleInfo;
            // Compared by Android name; while Selected is null, no row is checked.
            self.Selection.Checked = vm.AndroidName == Selected;
            self.ViewModel = vm;
        }

        private void OnClick(object sender, VoiceSelectionEventArgs e)
        {
            // The index is found before Selected changes, so the old row can be redrawn unchecked.
            // The new row is redrawn too, since a tap outside its radio button leaves it unchecked.
            var prevSelection = ViewModel.FindIndex(v => v.AndroidName == Selected);
            Selected = e.Name;
            if (prevSelection >= 0)
            {
                NotifyItemChanged(prevSelection);
            }
            var newSelection = ViewModel.FindIndex(v => v.AndroidName == Selected);
            // The same row is not notified twice when the selected voice is tapped again.
            if (newSelection >= 0 && newSelection != prevSelection)
            {
                NotifyItemChanged(newSelection);
            }
            RaiseVoiceSelectionEvent(e);
        }

        private void RaiseVoiceSelectionEvent(VoiceSelectionEventArgs e)
        {
            VoiceSelection?.Invoke(this, e);
        }
    }
}
