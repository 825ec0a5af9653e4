/*
 * Holds a setting value with its display label and optional one-time text, and joins label and
 * text for display.
 */
using Android.Content.Res;

namespace SpeedtrapAlertAndroid.Settings;

public class ValueLabelPair
{
    public ValueLabelPair(string val, string label, string onceDisplayedText)
    {
        Value = val;
        Label = label;
        OnceDisplayedText = onceDisplayedText;
    }

    public string Value { get; set; }

    public string Label { get; set; }

    public string OnceDisplayedText { get; set; }

    public string LabelAndText
    {
        get
        {
            // E.g. Label "Off" with text "Note" gives "Off. Note"; null or empty text gives Label
            // alone.
            if (!string.IsNullOrEmpty(OnceDisplayedText))
                return string.Format("{0}. {1}", Label, OnceDisplayedText);
            else
                return Label;
        }
    }
}
