using System.Xml.Linq;

namespace BraveRia.SpeedtrapAlert.RadarSources
{
    /// <summary>
    /// A PocketGPSWorld database: it downloads with the user's subscription login when
    /// AllowLoginUse is set, and with the mobile cameras when UsePMobiles is.
    /// </summary>
    public class PocketGPSWorldSource : RadarSource
    {
        public bool UsePMobiles { get; set; }
        public bool AllowLoginUse { get; set; } = true;

        protected override string SourceUrl => base.SourceUrl + (UsePMobiles ? "?pmobiles=1" : "");

        protected override bool UseLogin => AllowLoginUse && base.UseLogin;

        public PocketGPSWorldSource()
        {
        }

        public PocketGPSWorldSource(XElement xElement) : base(xElement)
        {
            UsePMobiles = (bool?)xElement.Element(nameof(UsePMobiles)) ?? false;
            AllowLoginUse = (bool?)xElement.Element(nameof(AllowLoginUse)) ?? true;
        }

        public override XElement ToXml()
        {
            var xElement = base.ToXml();
            xElement.Add(new XElement(nameof(UsePMobiles), UsePMobiles), new XElement(nameof(AllowLoginUse), AllowLoginUse));
            return xElement;
        }
    }
}
