namespace SpeedtrapAlertAndroid.CustomViews
{
    /// <summary>
    /// Positions of the DoubleTextView attributes in its styleable array, in the order attrs.xml
    /// declares them.
    /// </summary>
    public enum DoubleTextViewStyleable
    {
        SecondaryTextSize = 0
    }
}
