/*
 * Keeps the alert configuration and the table of POI types for a speed-trap warner, storing both
 * as XML files in the application's isolated storage and building region-specific defaults when no
 * file exists yet. LoadPOITypes must succeed before LoadAlertsList, because the default alert
 * presets index POITypes by code; a missing table or code throws inside the load's catch-all and
 * the load fails. The static XML reader and writer pair sits under every load, save, restore and
 * upgrade routine. The upgrade routines edit the stored files directly and leave the in-memory
 * lists as they are. AssignRadarTypes and the lookup helpers then use the loaded lists to give
 * each speedtrap its alert, status, map visibility and violation bits, while the save methods and
 * list edits share one lock object.
 */
namespace BraveRia.SpeedtrapAlert.Alerts;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using BraveRia.SpeedtrapAlert.POI;
using Speedtraps;


/// <summary>
/// Provides methods to store alerts and POI types, default values, apply changes
/// </summary>
public class AlertsManager
{
	/// <summary>
	/// Guards the save methods and the in-place edits of Alerts (AddAlert, RemoveAlert,
	/// ApplyPopupWindow and SaveAlertsList with a list). The load, restore and upgrade methods do
	/// not take it.
	/// </summary>
	protected object _LockObject = new object();
	/// <summary>
	/// File names inside the per-application isolated store. Every write opens them with
	/// FileMode.Create, which truncates any previous content.
	/// </summary>
	public const string POITYPES_FILENAME = "poi-types.xml";
	public const string ALERTSLIST_FILENAME = "alerts-list.xml";

	/// <summary>
	/// Null until LoadAlertsList or RestoreAlertsList assigns it. LoadAlertsList treats only null
	/// as "not loaded", so a cleared but non-null list is never reloaded.
	/// </summary>
	public List<Alert> Alerts { get; set; }
	/// <summary>
	/// Keyed by POI type code. Null until LoadPOITypes succeeds, and many members below index it
	/// without a null check, so they depend on that load having run.
	/// </summary>
	public Dictionary<int, POIType> POITypes { get; set; }
	/// <summary>
	/// Supplies Region, Language and Units both for creating defaults and for building Alert
	/// objects from the file, so it must be set before any load.
	/// </summary>
	public IRegionSystem RegionSystem { get; set; }
	public int ActiveSpeedtraps { get; protected set; }

	public bool AlertIsDisabled(int poiCode)
	{
		// Takes the first alert whose AppliedToCode accepts the code, so when alerts overlap only
		// the earliest in list order decides. A code with no alert at all yields false.
		Alert ala = Alerts.FirstOrDefault(a => a.AppliedToCode(poiCode));
		return (ala != null && !ala.Active);
	}

	/// <summary>
	/// True if the POIType with the given code exists and is disabled, regardless of Alert state
	/// </summary>
	public bool POITypeIsDisabled(int poiCode)
	{
		// TryGetValue short-circuits first, so an unknown code or a null entry never reaches the
		// Disabled check and counts as enabled; POITypes itself must already be loaded.
		return (POITypes.TryGetValue(poiCode, out POIType ptp) && ptp != null && ptp.Disabled);
	}

	/// <summary>
	/// Reads the stream to the end, parses it as XML and hands each child element of the root to
	/// the POIType constructor, skipping comments, whitespace and other non-element nodes.
	/// Disposing the StreamReader also closes the stream, so the callers' later Close calls act on
	/// a stream that is already closed.
	/// </summary>
	protected static List<POIType> LoadPOITypesList(IsolatedStorageFileStream stream)
	{
		string txt;
		using (var rdr = new StreamReader(stream))
			txt = rdr.ReadToEnd();

		// XDocument.Parse throws XmlException on malformed text; every caller catches it and
		// either reports failure or silently skips its step.
		var xdoc = XDocument.Parse(txt);
		XNode node;
		// The root must be named Contents, compared case-insensitively on LocalName so any
		// namespace is ignored. Any other root raises XmlException, and the whole file is rejected
		// rather than read in part.
		var root = xdoc.Root;
		// <Contents>
		if (
			(root == null) ||
			(string.Compare(root.Name.LocalName, "Contents", StringComparison.OrdinalIgnoreCase) != 0)
			)
			throw new XmlException();

		var res = new List<POIType>();
		// Walks the root's children by NextNode, advancing in both branches so the loop ends after
		// the last sibling. An exception from the POIType constructor propagates and abandons the
		// whole list.
		node = root.FirstNode;
		while (node != null)
		{
			XElement elem;
			if ((node.NodeType == XmlNodeType.Element) && ((elem = node as XElement) != null))
			{
				node = node.NextNode;
				POIType ptp = new(elem);
				if (ptp != null)
					res.Add(ptp);
			}
			else
				node = node.NextNode;
		}

		// An empty Contents element yields an empty list, not an error.
		return res;
	}

	/// <summary>
	/// Writes the list as the whole file: an XML declaration, a Contents root and one ToXml
	/// fragment per type, each followed by CRLF, in list order. This is the same shape
	/// LoadPOITypesList accepts, so a save followed by a load keeps the order.
	/// </summary>
	protected static void SavePOITypesList(IList<POIType> poiTypes, IsolatedStorageFileStream stream)
	{
		// The capacity of 1024 characters per entry is only a starting size; the builder grows
		// past it if the fragments are longer.
		var sb = new System.Text.StringBuilder(poiTypes.Count * 1024);
		sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Contents>\r\n");
		foreach (var ptp in poiTypes)
			sb.Append(ptp.ToXml()).Append("\r\n");
		sb.Append("</Contents>");
		// Disposing the writer flushes the text and closes the stream. StreamWriter's default
		// UTF-8 encoding agrees with the encoding the declaration names.
		using var wrt = new StreamWriter(stream);
		wrt.Write(sb.ToString());
	}

	/// <summary>
	/// Follows the same parsing rules as LoadPOITypesList but is an instance method, because each
	/// Alert is built with RegionSystem.Units. RegionSystem must therefore be set before any alerts
	/// file is read, including by the upgrade routines.
	/// </summary>
	protected List<Alert> LoadAlertsList(IsolatedStorageFileStream stream)
	{
		string txt;
		using (var rdr = new StreamReader(stream))
			txt = rdr.ReadToEnd();

		var xdoc = XDocument.Parse(txt);
		XNode node;
		var root = xdoc.Root;
		// <Contents>
		if (
			(root == null) ||
			(string.Compare(root.Name.LocalName, "Contents", StringComparison.OrdinalIgnoreCase) != 0)
			)
			throw new XmlException();

		var res = new List<Alert>();
		node = root.FirstNode;
		while (node != null)
		{
			XElement elem;
			if ((node.NodeType == XmlNodeType.Element) && ((elem = node as XElement) != null))
			{
				node = node.NextNode;
				Alert ala = new(elem, RegionSystem.Units);
				if (ala != null)
					res.Add(ala);
			}
			else
				node = node.NextNode;
		}

		return res;
	}

	/// <summary>
	/// Serializes alerts in the same Contents wrapper as the POI type writer, one ToXml fragment
	/// per alert in list order. That order is the order LoadAlertsList restores and the order the
	/// priority-based insertions below rely on.
	/// </summary>
	protected static void SaveAlertsList(IList<Alert> alerts, IsolatedStorageFileStream stream)
	{
		var sb = new System.Text.StringBuilder(alerts.Count * 1024);
		sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Contents>\r\n");
		foreach (var ala in alerts)
			sb.Append(ala.ToXml()).Append("\r\n");
		sb.Append("</Contents>");
		using var wrt = new StreamWriter(stream);
		wrt.Write(sb.ToString());
	}

	/// <summary>
	/// Builds the built-in POI type table for a region, with names looked up for the locale string
	/// lang-region. For lang fr and region FR the string is fr-FR; when Language is empty,
	/// LoadPOITypes passes the region as lang, giving FR-FR. Region tests here are exact,
	/// case-sensitive comparisons, so a lowercase fr region gets the non-French flags.
	/// </summary>
	protected static Dictionary<int, POIType> CreateDefaultPOITypes(string region, string lang)
	{
		var loc = string.Format("{0}-{1}", lang, region);

		// The keys must agree with the Code each POIType reports, because a reloaded file is
		// re-keyed by p.Code. Region changes only a few properties: Hidden, AllowedAsRealtime and
		// some icons. For region RU, for example, 100070 and 100071 are visible while 100041 and
		// 100042 are hidden.
		return new Dictionary<int, POIType>
		{
			{ -2, new POIType(POITypeCode.Eraser, POIType.POITypeName(-2, loc), 1u) },
			{  1, new POIType(POITypeCode.FixedSpeedCamera, POIType.POITypeName(1, loc)) { AllowedAsRealtime = true, IconIndex = POIType.POITypeDefaultIcon(1, region) } },
			{  2, new POIType(POITypeCode.RedlightAndSpeedCamera, POIType.POITypeName(2, loc), 10u) },
			{  3, new POIType(POITypeCode.RedlightCamera, POIType.POITypeName(3, loc), 8u) },
			{  4, new POIType(POITypeCode.SectionCamera, POIType.POITypeName(4, loc)) { Parameters = 16u, IconIndex = POIType.POITypeDefaultIcon(4, region) } },
			{  5, new POIType(POITypeCode.PossibleMobileSpeedCamera, POIType.POITypeName(5, loc)) },

			{ 100001, new POIType(POITypeCode.VariableSpeedCamera, POIType.POITypeName(100001, loc)) },

			{ 100010, new POIType(POITypeCode.SectionStart, POIType.POITypeName(100010, loc)) { Parameters = 34u, IconIndex = POIType.POITypeDefaultIcon(100010, region) } },
			{ 100011, new POIType(POITypeCode.SectionFinish, POIType.POITypeName(100011, loc)) { Parameters = 34u, IconIndex = POIType.POITypeDefaultIcon(100011, region) } },
			{ 100013, new POIType(POITypeCode.SectionVirtualFinish, POIType.POITypeName(100013, loc), 1u) { HideOnMap = true } },
			{ 100014, new POIType(POITypeCode.SectionSpeed, POIType.POITypeName(100014, loc)) { Parameters = 16u, IconIndex = POIType.POITypeDefaultIcon(100014, region) } },
			{ 100015, new POIType(POITypeCode.SectionSpeedStart, POIType.POITypeName(100015, loc)) { Parameters = 34u, IconIndex = POIType.POITypeDefaultIcon(100015, region) } },
			{ 100016, new POIType(POITypeCode.SectionSpeedFinish, POIType.POITypeName(100016, loc)) { Parameters = 34u, IconIndex = POIType.POITypeDefaultIcon(100016, region) } },

			{ 100020, new POIType(POITypeCode.TunnelSpeedCamera, POIType.POITypeName(100020, loc)) { Parameters = 2u } },
			{ 100021, new POIType(POITypeCode.TunnelExitSpeedCamera, POIType.POITypeName(100021, loc)) { Parameters = 2u } },
			{ 100040, new POIType(POITypeCode.MultifunctionRadar, POIType.POITypeName(100040, loc)) { IconIndex = POIType.POITypeDefaultIcon(100040, region) } },
			{ 100041, new POIType(POITypeCode.RadarUrbain, POIType.POITypeName(100041, loc)) { IconIndex = POIType.POITypeDefaultIcon(100041, region), Hidden = (region != "FR") } },
			{ 100042, new POIType(POITypeCode.RadarUrbainRedlight, POIType.POITypeName(100042, loc)) { IconIndex = POIType.POITypeDefaultIcon(100042, region), Hidden = (region != "FR") } },
			{ 100050, new POIType(POITypeCode.RadarAutonome, POIType.POITypeName(100050, loc)) { AllowedAsRealtime = ((region == "FR") || (region == "BE")) } },
			{ 100051, new POIType(POITypeCode.RadarDeChantier, POIType.POITypeName(100051, loc)) { AllowedAsRealtime = ((region == "FR") || (region == "BE")) } },
			{ 100030, new POIType(POITypeCode.RadarDiscriminant, POIType.POITypeName(100030, loc)) },
			{ 100060, new POIType(POITypeCode.Gatso, POIType.POITypeName(100060, loc)) },

			{ 100070, new POIType(POITypeCode.StrelkaST, POIType.POITypeName(100070, loc)) { Hidden = (region != "RU") } },
			{ 100071, new POIType(POITypeCode.StrelkaVideo, POIType.POITypeName(100071, loc), 12u) { Hidden = (region != "RU") } },

			{ 100200, new POIType(POITypeCode.DistanceCamera, POIType.POITypeName(100200, loc), 4u) },
			{ 100201, new POIType(POITypeCode.ObligatoryStopCamera, POIType.POITypeName(100201, loc), 8u) },
			{ 100202, new POIType(POITypeCode.OvertakeCamera, POIType.POITypeName(100202, loc), 4u) },
			{ 100203, new POIType(POITypeCode.BusLaneControl, POIType.POITypeName(100203, loc), 4u) },
			{ 100204, new POIType(POITypeCode.ZTLCamera, POIType.POITypeName(100204, loc), 8u) },
			{ 100205, new POIType(POITypeCode.StopAndParkingCamera, POIType.POITypeName(100205, loc), 36u) },
			{ 100206, new POIType(POITypeCode.CrosswalkCamera, POIType.POITypeName(100206, loc), 8u) },
			{ 100207, new POIType(POITypeCode.RadarDeCovoiturage, POIType.POITypeName(100207, loc), 8u) },

			{ 100220, new POIType(POITypeCode.RailwayCross, POIType.POITypeName(100220, loc), 8u) { IconIndex = POIType.POITypeDefaultIcon(100220, region) } },
			{ 100230, new POIType(POITypeCode.PoliceStation, POIType.POITypeName(100230, loc), 1u) },
			{ 100240, new POIType(POITypeCode.TrafficCamera, POIType.POITypeName(100240, loc), 1u) },
			{ 100250, new POIType(POITypeCode.WeighInMotion, POIType.POITypeName(100250, loc), 1u) },
			{ 100300, new POIType(POITypeCode.FakeSpeedCamera, POIType.POITypeName(100300, loc), 1u) { IconIndex = POIType.POITypeDefaultIcon(100300, region) } },
			{ 100400, new POIType(POITypeCode.RadarMobile, POIType.POITypeName(100400, loc)) { AllowedAsRealtime = true } },
			{ 100401, new POIType(POITypeCode.RadarMobileSurPont, POIType.POITypeName(100401, loc)) { AllowedAsRealtime = ((region == "FR") || (region == "BE")) } },
			{ 100402, new POIType(POITypeCode.HiddenMobileRadar, POIType.POITypeName(100402, loc)) },
			{ 100403, new POIType(POITypeCode.NotConstantPoliceLocation, POIType.POITypeName(100403, loc), 14u) { Hidden = (region == "BR"), AllowedAsRealtime = ((region != "FR") && (region != "BE") && (region != "BR") && (region != "GB")) } },
			{ 100404, new POIType(POITypeCode.SectionSpeedMobile, POIType.POITypeName(100404, loc)) },

			{ 100500, new POIType(POITypeCode.Pedestrians, POIType.POITypeName(100500, loc), 1u) },
			{ 100501, new POIType(POITypeCode.SpeedLimitSign, POIType.POITypeName(100501, loc), 1u) },
			{ 100502, new POIType(POITypeCode.SpeedBump, POIType.POITypeName(100502, loc), 1u) },
			{ 100503, new POIType(POITypeCode.BadRoad, POIType.POITypeName(100503, loc), 1u) { AllowedAsRealtime = ((region == "RU") || (region == "BY") || (region == "KZ") || (region == "BR")) } },
			{ 100504, new POIType(POITypeCode.DangerousTurn, POIType.POITypeName(100504, loc), 1u) },
			{ 100505, new POIType(POITypeCode.DangerousCrossroads, POIType.POITypeName(100505, loc), 1u) },

			{ 100510, new POIType(POITypeCode.BlackSpot, POIType.POITypeName(100510, loc), 1u) },

			{ 100520, new POIType(POITypeCode.Zone20, POIType.POITypeName(100520, loc), 1u) { Parameters = 2u } },
			{ 100521, new POIType(POITypeCode.Zone30, POIType.POITypeName(100521, loc), 1u) { Parameters = 2u } },
			{ 100522, new POIType(POITypeCode.ResidentalArea, POIType.POITypeName(100522, loc), 1u) { Parameters = 2u } },
			{ 100523, new POIType(POITypeCode.SchoolSpeedZone, POIType.POITypeName(100523, loc), 1u) { Parameters = 2u } },

			{ 100526, new POIType(POITypeCode.OtherDanger, POIType.POITypeName(100526, loc), 1u) { AllowedAsRealtime = true } },

			{ 100525, new POIType(POITypeCode.TollRoad, POIType.POITypeName(100525, loc), 1u) },
			{ 100540, new POIType(POITypeCode.AgglomerationEntry, POIType.POITypeName(100540, loc), 1u) { Parameters = 2u } },

			{ 100590, new POIType(POITypeCode.ProximityAlert, POIType.POITypeName(100590, loc), 1u) },
			{ 100600, new POIType(POITypeCode.Accident, POIType.POITypeName(100600, loc), 1u) { Parameters = 5u } },
			{ 100601, new POIType(POITypeCode.ObjectOnRoad, POIType.POITypeName(100601, loc), 1u) { Parameters = 5u } },
			{ 100602, new POIType(POITypeCode.Roadworks, POIType.POITypeName(100602, loc), 1u) { Parameters = 5u } },
		};
	}

	/// <summary>
	/// Returns the preset alert list for a region and takes each alert's name from poiTypes by
	/// code. Every code used as an indexer must be present, or KeyNotFoundException is thrown. The
	/// table from CreateDefaultPOITypes has them all, but a table loaded from a file may lack one,
	/// and LoadAlertsList then reports failure. Alerts built from a name and a Codes array cover
	/// several codes, some of which, such as 192 or 68, have no entry in the default POI type
	/// table.
	/// </summary>
	protected List<Alert> CreateDefaultAlerts(string region, Dictionary<int, POIType> poiTypes)
	{
		// Every distance or speed literal below is picked by this flag: the first value when units
		// are metric, the second otherwise, for example BeeperDistance 400 against 402.336.
		bool metric = (RegionSystem.Units == UnitsType.Metric);
		var units = RegionSystem.Units;

		// Cases match exact uppercase region codes; anything else, including lowercase codes,
		// falls through to the default preset.
		switch (region)
		{
			// France and Belgium share one preset. Code 100030 is covered by the fixed-camera
			// alert together with code 1, and the section codes 4, 100010 and 100011 share one
			// alert.
			case "FR" or "BE":
				{
					var alerts = new List<Alert>()
						{
						new Alert(poiTypes[1].Name, units) { Codes = [1, 100030], BeeperDistance = (metric ? 400d : 402.336d), IconIndex = POIType.POITypeDefaultIcon(1, region), ColorArgb = POIType.POITypeDefaultColor(1) },
						new Alert(poiTypes[4].Name, units) { Codes = [4, 100010, 100011], ContWarningDistance = (metric ? 200d : 201.168d), BeeperDistance = (metric ? 400d : 402.336d), IconIndex = POIType.POITypeDefaultIcon(4, region), ColorArgb = POIType.POITypeDefaultColor(4) },
						new Alert(100040, poiTypes[100040].Name, units) { BeeperDistance = (metric ? 400d : 440d), ColorArgb = 3501661212u, IconIndex = POIType.POITypeDefaultIcon(100040, region) },
						new Alert(2, poiTypes[2].Name, units){ BeeperDistance = (metric ? 400d : 402.336d) },
						new Alert(100041, poiTypes[100041].Name, units) { BeeperDistance = (metric ? 400d : 440d), ColorArgb = POIType.POITypeDefaultColor(100041), IconIndex = POIType.POITypeDefaultIcon(100041, region) },
						new Alert(100042, poiTypes[100042].Name, units) { BeeperDistance = (metric ? 400d : 440d), ColorArgb = POIType.POITypeDefaultColor(100042), IconIndex = POIType.POITypeDefaultIcon(100042, region) },
						new Alert(100020, poiTypes[100020].Name, units) { VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningDistance = (metric ? 425 : 402.336), ContWarningDistance = 0d, BeeperDistance = 0d },
						new Alert(100021, poiTypes[100021].Name, units) { VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningDistance = (metric ? 425 : 402.336), ContWarningDistance = 0d, BeeperDistance = 0d },
						new Alert(100050, poiTypes[100050].Name, units) { BeeperDistance = (metric ? 400d : 402.336d) },
						new Alert(100051, poiTypes[100051].Name, units) { BeeperDistance = (metric ? 400d : 402.336d) },
						new Alert(100400, poiTypes[100400].Name, units) { BeeperDistance = (metric ? 400d : 402.336d) },
						new Alert(3, poiTypes[3].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 150 : 164), BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(100220, poiTypes[100220].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, IconIndex = POIType.POITypeDefaultIcon(100220, region), PopupWindowType = 4 },
						new Alert(100250, poiTypes[100250].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 150 : 164), BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(100300, poiTypes[100300].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, IconIndex = POIType.POITypeDefaultIcon(100300, region), PopupWindowType = 4 },

						new Alert(100510, poiTypes[100510].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, ContWarningDistance = (metric ? 100d : 100.584d), BeeperDistance = 0d, ColorArgb = 3500056222u, PopupWindowType = 4 },
						new Alert(100526, poiTypes[100526].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100601, poiTypes[100601].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100600, poiTypes[100600].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 }
						};
					// Clears the first-warning sound on every alert of this preset after
					// construction, overriding whatever the Alert constructors set.
					alerts.ForEach(a => { a.FirstWarningSound = null; });
					return alerts;
				}

			// GB and US share one preset. Its section and mobile alerts set their own warning
			// distances, and the mobile alerts switch VariableDistanceWarning off.
			case "GB" or "US":
				{
					return
					[
						new Alert(poiTypes[1].Name, units) { Codes = [1, 192], ContWarningDistance = (metric ? 200d : 201.168d), ColorArgb = POIType.POITypeDefaultColor(1), IconIndex = POIType.POITypeDefaultIcon(1, region) },
						new Alert(100001, poiTypes[100001].Name, units) { ContWarningDistance = (metric ? 200d : 201.168d) },
						new Alert(poiTypes[2].Name, units) { Codes = [2, 68], ContWarningDistance = (metric ? 200d : 201.168d), ColorArgb = POIType.POITypeDefaultColor(2), IconIndex = POIType.POITypeDefaultIcon(2) },

						new Alert(poiTypes[4].Name, units) { Codes = [4, 100010, 100011, 227], FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = 3506394914u, IconIndex = POIType.POITypeDefaultIcon(4, region) },
						new Alert(100400, poiTypes[100400].Name, units) { VariableDistanceWarning = false, FirstWarningDistance = (metric ? 1250d : 1207.008d), ContWarningDistance = (metric ? 200d : 201.168d), BeeperDistance= (metric ? 1200d : 1207.008d) },
						new Alert(3, poiTypes[3].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 800d : 804.672d), ColorArgb = POIType.POITypeDefaultColor(3), IconIndex = POIType.POITypeDefaultIcon(3), PopupWindowType = 4 },
						new Alert(poiTypes[5].Name, units) { Codes = [5, 193], Priority = AlertPriority.Medium, VariableDistanceWarning = false, FirstWarningDistance = (metric ? 1250d : 1207.008d), FirstWarningRelativeSpeed = (metric ? -8d : -5d), ContWarningDistance = (metric ? 200d : 201.168d), BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(5), IconIndex = POIType.POITypeDefaultIcon(5) },
						new Alert(100526, poiTypes[100526].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100601, poiTypes[100601].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100600, poiTypes[100600].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100602, poiTypes[100602].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 }
					];
				}

			// Russia, Belarus and Kazakhstan share one preset that includes many low-priority
			// road-hazard alerts. Each of these also covers an extra code, such as 101 or 104,
			// that the default POI type table does not contain.
			case "BY" or "RU" or "KZ":
				{
					var alerts = new List<Alert>()
						{
						new Alert(poiTypes[1].Name, units) { Codes = [1, 192, 100070], FirstWarningRelativeSpeed = (metric ? 5 : 3), ColorArgb = POIType.POITypeDefaultColor(1), IconIndex = POIType.POITypeDefaultIcon(1, region) },
						new Alert(100040, poiTypes[100040].Name, units) { IconIndex = POIType.POITypeDefaultIcon(100040, region) },
						new Alert(poiTypes[100014].Name, units) { Codes = [100014, 100015, 100016], FirstWarningRelativeSpeed = (metric ? 5 : 3), ColorArgb = POIType.POITypeDefaultColor(100014), IconIndex = POIType.POITypeDefaultIcon(100040, region) },
						new Alert(100203, poiTypes[100203].Name, units) { FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 800d : 804.672d), BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(poiTypes[4].Name, units) { Codes = [4, 100010, 100011, 227], FirstWarningRelativeSpeed = (metric ? 5 : 3), ContWarningDistance = (metric ? 200d : 201.168d), ColorArgb = POIType.POITypeDefaultColor(4), IconIndex = POIType.POITypeDefaultIcon(4, region) },
						new Alert(poiTypes[2].Name, units) { Codes = [2, 68], ColorArgb = POIType.POITypeDefaultColor(2), IconIndex = POIType.POITypeDefaultIcon(2) },
						new Alert(100020, poiTypes[100020].Name, units) { VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningDistance = (metric ? 425 : 402.336), ContWarningDistance = 0d, BeeperDistance = 0d },
						new Alert(100021, poiTypes[100021].Name, units) { VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningDistance = (metric ? 425 : 402.336), ContWarningDistance = 0d, BeeperDistance = 0d },
						new Alert(100400, poiTypes[100400].Name, units) { FirstWarningRelativeSpeed = (metric ? 5 : 3) },
						new Alert(100071, poiTypes[100071].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 800d : 804.672d), BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(3, poiTypes[3].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(poiTypes[100230].Name, units) { Codes = [100230, 206], FirstWarningRelativeSpeed = (metric ? 5 : 3), ContWarningDistance = 0d, Priority = AlertPriority.Medium, ColorArgb = POIType.POITypeDefaultColor(100230), IconIndex = POIType.POITypeDefaultIcon(100230, region) },
						new Alert(poiTypes[5].Name, units) { Codes = [5, 193], Priority = AlertPriority.Medium, VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningRelativeSpeed = (metric ? 16 : 10), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = 3500056222u, IconIndex = POIType.POITypeDefaultIcon(100400) },
						new Alert(100404, poiTypes[100404].Name, AlertPriority.Medium, units) { FirstWarningRelativeSpeed = (metric ? 5 : 3), ContWarningDistance = 0d, BeeperDistance = (metric ? 400d : 402.336d) },
						new Alert(100403, poiTypes[100403].Name, AlertPriority.Medium, units) { FirstWarningRelativeSpeed = (metric ? 5 : 3), VoiceAlert = VoiceAlertType.NameAndDistance, ContWarningDistance = 0d, BeeperDistance = 0d },
						new Alert(100205, poiTypes[100205].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.OnlyName, FirstWarningDistance = (metric ? 200d : 201.168d), VariableDistanceWarning = false, ContWarningDistance = 0d, BeeperDistance = (metric ? 200d : 220d), BeeperSpeed = (metric ? 10d : 6d) },
						new Alert(100250, poiTypes[100250].Name, AlertPriority.Medium, units) { FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 800d : 804.672d), PopupWindowType = 4 },
						new Alert(100300, poiTypes[100300].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.None, FirstWarningRelativeSpeed = (metric ? 10d : 6d), FirstWarningDistance = (metric ? 200d : 201.168d), FirstWarningSound = null, ContWarningDistance = 0d, BeeperDistance = 0d, IconIndex = POIType.POITypeDefaultIcon(100300, region), PopupWindowType = 4 },
						new Alert(100240, poiTypes[100240].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100240), IconIndex = POIType.POITypeDefaultIcon(100240), PopupWindowType = 4 },
						new Alert(poiTypes[100220].Name, units) { Codes = [100220, 6, 197], Priority = AlertPriority.Low, VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, IconIndex = POIType.POITypeDefaultIcon(100220), ColorArgb = POIType.POITypeDefaultColor(100220), PopupWindowType = 4 },
						new Alert(poiTypes[100500].Name, units) { Codes = [100500, 100], Priority = AlertPriority.Low, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100500), IconIndex = POIType.POITypeDefaultIcon(100500), PopupWindowType = 4 },
						new Alert(poiTypes[100501].Name, units) { Codes = [100501, 101], Priority = AlertPriority.Low, VoiceAlert = VoiceAlertType.LimitAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), FirstWarningRelativeSpeed = 0d, ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100501), IconIndex = POIType.POITypeDefaultIcon(100501), PopupWindowType = 4 },
						new Alert(poiTypes[100503].Name, units) { Codes = [100503, 103], Priority = AlertPriority.Low, VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100503), IconIndex = POIType.POITypeDefaultIcon(100503), PopupWindowType = 4 },
						new Alert(poiTypes[100504].Name, units) { Codes = [100504, 104], Priority = AlertPriority.Low, VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningRelativeSpeed = 0d, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100504), IconIndex = POIType.POITypeDefaultIcon(100504), PopupWindowType = 4 },
						new Alert(poiTypes[100505].Name, units) { Codes = [100505, 105], Priority = AlertPriority.Low, VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100505), IconIndex = POIType.POITypeDefaultIcon(100505), PopupWindowType = 4 },
						new Alert(poiTypes[100502].Name, units) { Codes = [100502, 102, 200], Priority = AlertPriority.Low, VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100502), IconIndex = POIType.POITypeDefaultIcon(100502), PopupWindowType = 4 },
						new Alert(100601, poiTypes[100601].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100600, poiTypes[100600].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(poiTypes[100526].Name, units) { Codes = [100526, 106], Priority = AlertPriority.Low, VoiceAlert = VoiceAlertType.NameAndDistance, ContWarningDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100526), IconIndex = POIType.POITypeDefaultIcon(100526), PopupWindowType = 4 }
						};
					// Gives every alert of this preset the same continuous-warning sound name
					// after the initializers, so no single alert needs to set it.
					alerts.ForEach(a => { a.ContWarningSound = "zimbot"; });
					return alerts;
				}

			// Brazil's preset puts alerts on codes 7, 14 and 8, which have no POI types of their
			// own in the default table, and borrows the names of types 100230, 100525 and 100502
			// for them.
			case "BR":
				{
					return
					[
						new Alert(1, poiTypes[1].Name, units),
						new Alert(2, poiTypes[2].Name, units),
						new Alert(100400, poiTypes[100400].Name, units),
						new Alert(3, poiTypes[3].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(5, poiTypes[5].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningRelativeSpeed = (metric ? -5d : -3d), ContWarningDistance = 0d, BeeperDistance = 0d },
						new Alert(7, poiTypes[100230].Name, AlertPriority.Medium, units) { ColorArgb = POIType.POITypeDefaultColor(100230), IconIndex = POIType.POITypeDefaultIcon(100230) },
						new Alert(14, poiTypes[100525].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100525), IconIndex = POIType.POITypeDefaultIcon(100525), PopupWindowType = 4 },
						new Alert(8, poiTypes[100502].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(100502), IconIndex = POIType.POITypeDefaultIcon(100502), PopupWindowType = 4 },
						new Alert(100526, poiTypes[100526].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100601, poiTypes[100601].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100600, poiTypes[100600].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100602, poiTypes[100602].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 }
					];
				}
			// Spain's preset groups the section codes 4, 100010 and 100011 under one alert and
			// otherwise uses single-code alerts.
			case "ES":
				{
					var alerts = new List<Alert>()
						{
						new Alert(1, poiTypes[1].Name, units),
						new Alert(2, poiTypes[2].Name, units),
						new Alert(poiTypes[4].Name, units) { Codes = [4, 100010, 100011], ContWarningDistance = (metric ? 200d : 201.168d), IconIndex = POIType.POITypeDefaultIcon(4), ColorArgb = POIType.POITypeDefaultColor(4) },
						new Alert(100400, poiTypes[100400].Name, units),
						new Alert(3, poiTypes[3].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(5, poiTypes[5].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningRelativeSpeed = (metric ? -5d : -3d), ContWarningDistance = 0d, BeeperDistance = 0d },
						new Alert(100526, poiTypes[100526].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100601, poiTypes[100601].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100600, poiTypes[100600].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100602, poiTypes[100602].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 }
						};
					return alerts;
				}
			// Israel's preset includes the alert on code 5 but creates it with Active set to
			// false.
			case "IL":
				{
					return
					[
						new Alert(1, poiTypes[1].Name, units),
						new Alert(2, poiTypes[2].Name, units),
						new Alert(100203, poiTypes[100203].Name, units) { FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 800d : 804.672d), BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(100400, poiTypes[100400].Name, units),
						new Alert(3, poiTypes[3].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(5, poiTypes[5].Name, AlertPriority.Medium, units) { Active = false },
						new Alert(100300, poiTypes[100300].Name, AlertPriority.Low, units) { FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = 0d, IconIndex = POIType.POITypeDefaultIcon(100300, region), PopupWindowType = 4 },
						new Alert(100526, poiTypes[100526].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100601, poiTypes[100601].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100600, poiTypes[100600].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100602, poiTypes[100602].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 }
					];
				}

			// Covers every other region, with the same grouping of codes as GB and US but without
			// their distance overrides on the camera alerts.
			default:
				{
					var alerts = new List<Alert>()
						{
						new Alert(poiTypes[1].Name, units) { Codes = [1, 192], ColorArgb = POIType.POITypeDefaultColor(1), IconIndex = POIType.POITypeDefaultIcon(1, region) },
						new Alert(100001, poiTypes[100001].Name, units),
						new Alert(poiTypes[2].Name, units) { Codes = [2, 68], ColorArgb = POIType.POITypeDefaultColor(2), IconIndex = POIType.POITypeDefaultIcon(2) },
						new Alert(poiTypes[4].Name, units) { Codes = [4, 100010, 100011, 227], ColorArgb = 3506394914u, IconIndex = POIType.POITypeDefaultIcon(4, region) },
						new Alert(100400, poiTypes[100400].Name, units),
						new Alert(3, poiTypes[3].Name, AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, ContWarningDistance = 0d, BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 },
						new Alert(poiTypes[5].Name, units) { Codes = [5, 193], Priority = AlertPriority.Medium, VoiceAlert = VoiceAlertType.NameAndLimit, FirstWarningRelativeSpeed = (metric ? -5d : -3d), ContWarningDistance = 0d, BeeperDistance = 0d, ColorArgb = POIType.POITypeDefaultColor(5), IconIndex = POIType.POITypeDefaultIcon(5) },
						new Alert(100526, poiTypes[100526].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100601, poiTypes[100601].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100600, poiTypes[100600].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 },
						new Alert(100602, poiTypes[100602].Name, AlertPriority.Low, units) { VoiceAlert = VoiceAlertType.NameAndDistance, PopupWindowType = 4 }
						};
					return alerts;
				}
		}
	}

	/// <summary>
	/// Load POITypes from "persistent storage"
	/// </summary>
	/// <returns>Returns true if POITypes was succesfully loaded, else false</returns>
	public bool LoadPOITypes()
	{
		bool res = true;

		// Returns true without touching storage once POITypes is non-null, so only the first call,
		// or a call after a failed load, reads the file.
		if (POITypes != null)
			return res;

		// The store is disposed when the method ends. The stream is kept in pstore, assigned
		// inside the call expression, so the finally block can close it even when parsing throws.
		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
		Dictionary<int, POIType> ptpdict = null;
		IsolatedStorageFileStream pstore = null;
		try
		{
			// An existing file is used as it is and re-keyed by each type's Code. ToDictionary
			// throws on two types with the same code, which lands in the catch and fails the load.
			if (persistent.FileExists(POITYPES_FILENAME))
				ptpdict = new Dictionary<int, POIType>(
						LoadPOITypesList(pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Open, FileAccess.Read))
							.ToDictionary(p => p.Code)
					);
			else // create default list
			{
				// No file yet: defaults are built from RegionSystem, using Region as the language
				// when Language is null or empty, and are written out so that later loads read the
				// file.
				ptpdict = CreateDefaultPOITypes(RegionSystem.Region, ((string.IsNullOrEmpty(RegionSystem.Language) ? RegionSystem.Region : RegionSystem.Language)));
				SavePOITypesList([.. ptpdict.Values], pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Create, FileAccess.Write));
			}
		}
		catch { ptpdict = null; res = false; }
		finally
		{
			if (pstore != null)
				pstore.Close();
			// Assigned in finally, so a failure leaves POITypes null and the next LoadPOITypes
			// call tries again instead of returning early.
			POITypes = ptpdict;
		}

		return res;
	}

	/// <summary>
	/// Writes the whole current POITypes table, replacing the file. Returns false when nothing is
	/// loaded or when any write step throws.
	/// </summary>
	public bool SavePOITypes()
	{
		// Reads the property once, so the null check and the copy below use the same dictionary
		// even if POITypes is reassigned meanwhile.
		var poiTypes = POITypes;
		bool res = true;

		if (poiTypes == null)
			return false;

		lock (_LockObject)
		{
			using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
			// The values are copied into a list before writing, and the file order follows the
			// dictionary's enumeration order.
			var tplist = poiTypes.Values.ToList();
			IsolatedStorageFileStream pstore = null;
			try
			{
				SavePOITypesList(tplist, pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Create, FileAccess.Write));
			}
			catch { res = false; }
			finally
			{
				if (pstore != null)
					pstore.Close();
			}
		}

		return res;
	}

	/// <summary>
	/// Load Alerts list from "persistent storage"
	/// </summary>
	/// <returns>Returns true if alerts list was succesfully loaded, else false</returns>
	public bool LoadAlertsList()
	{
		bool res = true;

		// As in LoadPOITypes, a non-null Alerts list short-circuits with true.
		if (Alerts != null)
			return res;

		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
		List<Alert> res_list = null;
		IsolatedStorageFileStream pstore = null;
		try
		{
			// With no file, CreateDefaultAlerts runs against the current POITypes. A null table or
			// a missing code throws; the catch then sets Alerts to null and the method returns
			// false.
			if (persistent.FileExists(ALERTSLIST_FILENAME))
			{
				res_list = LoadAlertsList(pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Open, FileAccess.Read));
				// Each alert read from the file recomputes its friendly distance values. The
				// freshly created default list does not go through this call.
				res_list.ForEach(a => { a.SetFriendlyDistanceValues(); });
			}
			else // create default list
				SaveAlertsList(res_list = CreateDefaultAlerts(RegionSystem.Region, POITypes), pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Create, FileAccess.Write));
		}

		catch { res_list = null; res = false; }
		finally
		{
			if (pstore != null)
				pstore.Close();
			// Set in finally: null on failure, which makes the next call try again.
			Alerts = res_list;
		}

		return res;
	}

	/// <summary>
	/// Save Alerts list to "persistent storage"
	/// Uses current Alerts list
	/// </summary>
	/// <returns>Returns true if alerts list was succesfully saved, else false</returns>
	public bool SaveAlertsList()
	{
		// The reference is taken once, so the saved content is whatever that list holds while the
		// lock is held.
		var al = Alerts;
		bool res = true;

		if (al == null)
			return false;

		// The lock serializes this write with the other locked saves and list edits, so those
		// never have the alerts file open for writing at the same time.
		lock (_LockObject)
		{
			using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
			IsolatedStorageFileStream pstore = null;
			try
			{
				SaveAlertsList(al, pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Create, FileAccess.Write));
			}
			catch { res = false; }
			finally
			{
				if (pstore != null)
					pstore.Close();
			}
		}

		return res;
	}

	/// <summary>
	/// Save Alerts list to "persistent storage"
	/// </summary>
	/// <returns>Returns true if alerts list was succesfully saved, else false</returns>
	public bool SaveAlertsList(IEnumerable<Alert> list)
	{
		bool res = true;

		if (list == null)
			return false;

		lock (_LockObject)
		{
			// Clears and refills the existing Alerts list rather than assigning a new one, so code
			// holding the Alerts reference sees the new items; Alerts must already be non-null.
			// The file is then rewritten from the refilled list, and a write failure leaves memory
			// updated but returns false.
			Alerts.Clear();
			foreach (var ala in list)
				Alerts.Add(ala);

			using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
			IsolatedStorageFileStream pstore = null;
			try
			{
				SaveAlertsList(Alerts, pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Create, FileAccess.Write));
			}
			catch { res = false; }
			finally
			{
				if (pstore != null)
					pstore.Close();
			}
		}

		return res;
	}

	/// <summary>
	/// Resets both the stored files and the in-memory tables to the built-in defaults for the given
	/// region and language. Distances still follow RegionSystem.Units, because CreateDefaultAlerts
	/// reads them there. Storage errors are ignored: POITypes and Alerts are replaced even if a
	/// write fails, and nothing is reported.
	/// </summary>
	public void RestoreAlertsList(string region, string lang)
	{
		var ptpd = CreateDefaultPOITypes(region, lang);
		var apl = CreateDefaultAlerts(region, ptpd);
		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
		IsolatedStorageFileStream pstore = null;
		try
		{
			pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Create, FileAccess.Write);
			SavePOITypesList([.. ptpd.Values], pstore);
			// The types stream is closed before pstore is reused for the alerts file, so the
			// finally block only has the second stream left to close.
			pstore.Close();
			pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Create, FileAccess.Write);
			SaveAlertsList(apl, pstore);
		}
		catch { }
		finally
		{
			if (pstore != null)
				pstore.Close();
		}

		POITypes = ptpd;
		Alerts = apl;
	}

	/// <summary>
	/// Swap red-light (3) and red-light &amp; speed (2) camera codes, add crosswalk camera POI type
	/// </summary>
	public void ReverseRedlightSpeedTypesAddCrosswalk(string region, string lang, bool metric, bool onlyPoiTypes)
	{
		// Builds the locale string lang-region, used for the crosswalk type's name and compared
		// with ru-RU below. The Russian branch therefore needs exactly lowercase ru and uppercase
		// RU.
		var loc = string.Format("{0}-{1}", lang, region);

		// Upgrades the stored files in place and leaves POITypes and Alerts in memory untouched.
		// Every failure is swallowed by the outer catch, so a POI types rewrite stays on disk even
		// when the alerts step then fails.
		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
		try
		{
			// edit PoiTypes
			if (persistent.FileExists(POITYPES_FILENAME))
			{
				List<POIType> tplist;
				using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Open, FileAccess.Read))
					tplist = LoadPOITypesList(pstore);

				// swap types
				tplist.ForEach(p => {
					// Exchanges codes 2 and 3 in one pass. The else branch keeps a type that was
					// just changed to 3 from being changed back to 2.
					if (p.Code == 2)
						p.Code = 3;
					else
						if (p.Code == 3)
						p.Code = 2;
				});

				// add crosswalk violation
				var index = tplist.FindIndex(p => p.Code == 100220);
				// The crosswalk type takes the slot of the railway-crossing type 100220, pushing
				// 100220 one place down. If 100220 is absent, nothing is inserted.
				if (index >= 0)
					tplist.Insert(index, new(POITypeCode.CrosswalkCamera, POIType.POITypeName(100206, loc), 8u));

				// save
				using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Create, FileAccess.Write))
					SavePOITypesList(tplist, pstore);
			}

			// Returning here still disposes the store through the using declaration, and the
			// alerts file is not touched.
			if (onlyPoiTypes)
				return;

			// edit Alert
			if (persistent.FileExists(ALERTSLIST_FILENAME))
			{
				List<Alert> lst;
				using (var pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Open, FileAccess.Read))
					lst = LoadAlertsList(pstore);

				// An exact comparison, so only the method's own lang ru and region RU arguments
				// select the Russian branch, whatever RegionSystem holds.
				bool isRussia = (loc == "ru-RU");
				// Codes whose alerts receive a default first-warning relative speed in the Russian
				// branch. Outside Russia the array is empty and the branch is not entered.
				var beeperSpeedAffectedCodes = (isRussia ? new int[] { 100070, 1, 100040, 100014, 100015, 100016, 4, 100010, 100011, 100400, 100230, 100404, 100403 } : []);

				foreach (Alert pl in lst)
				{
					// swap affected codes
					for (int i = 0; i < pl.Codes.Length; i++)
					{
						// Applies the same exchange to every entry of each alert's Codes array, so
						// an alert on [2, 68] becomes [3, 68].
						if (pl.Codes[i] == 2)
							pl.Codes[i] = 3;
						else
							if (pl.Codes[i] == 3)
								pl.Codes[i] = 2;
					}

					// Only the first matching category in this else-if chain is applied to each
					// alert. An alert that covers both an affected code and 100526, for instance,
					// gets only the relative speed.
					if (isRussia)
					{
						// set first warning speed
						if (pl.Codes.Any(c => beeperSpeedAffectedCodes.Contains(c)))
						{
							// Infinity marks an unset relative speed here, so an alert that
							// already has a finite value keeps it.
							if (double.IsInfinity(pl.FirstWarningRelativeSpeed))
								pl.FirstWarningRelativeSpeed = (metric ? 5 : 3);
						}
						else if (pl.Codes.Contains(100526))
						{ // OtherDanger
							// Union adds 106 only if it is absent and drops duplicates, so running
							// the upgrade twice leaves a single 106.
							pl.Codes = [.. pl.Codes.Union([106])];
						}
						else if (pl.Codes.Contains(100501))
						{ // speed limit sign
							// The voice mode is set every time, while the relative speed is filled
							// only when unset.
							pl.VoiceAlert = VoiceAlertType.LimitAndDistance;
							if (double.IsInfinity(pl.FirstWarningRelativeSpeed))
								pl.FirstWarningRelativeSpeed = 0d;
						}
						else if (pl.Codes.Contains(100300))
						{ // fake
							if (double.IsInfinity(pl.FirstWarningRelativeSpeed))
								pl.FirstWarningRelativeSpeed = (metric ? 10d : 6d);
						}
						else if (pl.Codes.Contains(100504))
						{ // dangerous turn
							if (double.IsInfinity(pl.FirstWarningRelativeSpeed))
								pl.FirstWarningRelativeSpeed = 0d;
						}
					}
				}

				// The alerts file is rewritten whenever it was loaded, even if no alert changed.
				using (var pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Create, FileAccess.Write))
					SaveAlertsList(lst, pstore);
			}
		}
		catch { }
	}

	/// <summary>
	/// Raise first warning distance of metric alerts with variable distance warning (800m to 825m, 400m to 425m)
	/// Add weigh-in-motion alert to Russian alerts
	/// </summary>
	public void UpdateFirstWarningDistanceForTimeToCamera(string region, string lang, UnitsType units)
	{
		// Reads and rewrites only the alerts file, leaves the Alerts list in memory unchanged, and
		// drops any exception silently.
		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
		try
		{
			bool metric = (units == UnitsType.Metric);
			bool isRussia = (region == "RU");

			// Runs when units are metric or region is exactly RU. The distance raise below still
			// checks each alert's own Units, so with imperial units only alerts marked metric
			// change.
			if (persistent.FileExists(ALERTSLIST_FILENAME) && (metric || isRussia))
			{
				List<Alert> lst;
				using (var pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Open, FileAccess.Read))
					lst = LoadAlertsList(pstore);

				foreach (Alert pl in lst)
				{
					// Recomputes friendly distances before the comparisons, the same step
					// LoadAlertsList applies on a normal load.
					pl.SetFriendlyDistanceValues();

					if ((pl.Units == UnitsType.Metric) && pl.VariableDistanceWarning)
					{
						// Uses a tolerance of 1: an alert at 799.4 becomes 825 and one at 400.6
						// becomes 425, while one at 850 is left alone. Alerts without variable
						// distance warning keep their distances.
						if (Math.Abs(pl.FirstWarningDistance - 800d) < 1d)
							pl.FirstWarningDistance = 825d;
						else if (Math.Abs(pl.FirstWarningDistance - 400d) < 1d)
							pl.FirstWarningDistance = 425d;
					}
				}

				if (isRussia)
				{
					// add weigh-in-motion alert
					if (
						!lst.Any(a => a.Codes.Contains(100250))
						)
					{
						// Created only when no alert covers 100250 yet, so repeated runs add it
						// once. Its name is looked up with lang alone, and its distances follow
						// the units argument.
						var ala = new Alert(100250, POIType.POITypeName(100250, lang), AlertPriority.Medium, units) { FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 800d : 804.672d), PopupWindowType = 4 };
						// Inserted in front of the first Low priority alert. A list with no Low
						// alert gets it at the end.
						int index;
						// try to find Low priority
						index = lst.FindIndex(a => a.Priority == AlertPriority.Low);
						// insert before low priority
						if (index < 0)
							lst.Add(ala);
						else
							lst.Insert(index, ala);
					}
				}

				// Saves whenever the file was loaded, even if nothing changed.
				using (var pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Create, FileAccess.Write))
					SaveAlertsList(lst, pstore);
			}
		}
		catch { }
	}

	/// <summary>
	///  Add SectionVirtualEndPOIType
	/// </summary>
	public static void AddSectionVirtualEndPOIType(string region, string lang)
	{
		// Acts only when the POI types file exists and does not yet contain code 100013. Errors
		// are swallowed.
		var loc = string.Format("{0}-{1}", lang, region);
		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
		try
		{
			// edit PoiTypes
			if (persistent.FileExists(POITYPES_FILENAME))
			{
				List<POIType> tplist;
				using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Open, FileAccess.Read))
					tplist = LoadPOITypesList(pstore);

				if (!tplist.Any(p => p.Code == 100013))
				{
					var ptp = new POIType(POITypeCode.SectionVirtualFinish, POIType.POITypeName(100013, loc), 0u) { HideOnMap = true };
					int index = tplist.FindIndex(p => p.Code == 100014);
					// Goes in front of type 100014 unless 100014 is missing or last, in which case
					// it is appended. With 100014 at index 10 of 20 entries, the new type takes
					// index 10 and 100014 moves to 11.
					if ((index < 0) || ((index + 1) >= tplist.Count))
						tplist.Add(ptp);
					else
						tplist.Insert(index, ptp);

					// The file is rewritten only when a type was added.
					using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Create, FileAccess.Write))
						SavePOITypesList(tplist, pstore);
				}
			}
		}
		catch { }
	}

	/// <summary>
	/// Add urban radar POI types
	/// Add urban radar and weigh-in-motion alerts in France
	/// </summary>
	public void AddRadarUrbainAndTruckWeighing(string region, string lang, UnitsType units)
	{
		var loc = string.Format("{0}-{1}", lang, region);

		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();

		// POI types
		try
		{
			if (persistent.FileExists(POITYPES_FILENAME))
			{
				List<POIType> tplist;
				POIType ptp;
				using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Open, FileAccess.Read))
					tplist = LoadPOITypesList(pstore);

				ptp = null;
				// The red-light variant is handled first, in front of type 100050, so the plain
				// urban radar can then be placed in front of it. ptp ends non-null when at least
				// one type was added.
				if (!tplist.Any(p => p.Code == 100042))
				{
					ptp = new POIType(POITypeCode.RadarUrbainRedlight, POIType.POITypeName(100042, loc)) { IconIndex = POIType.POITypeDefaultIcon(100042, region), Hidden = (region != "FR") };
					int index = tplist.FindIndex(p => p.Code == 100050);
					if ((index < 0) || ((index + 1) >= tplist.Count))
						tplist.Add(ptp);
					else
						tplist.Insert(index, ptp);
				}

				if (!tplist.Any(p => p.Code == 100041))
				{
					ptp = new POIType(POITypeCode.RadarUrbain, POIType.POITypeName(100041, loc)) { IconIndex = POIType.POITypeDefaultIcon(100041, region), Hidden = (region != "FR") };
					// Looks up 100042, which exists by now either from the file or from the step
					// above, so 100041 lands directly in front of it unless 100042 is last.
					int index = tplist.FindIndex(p => p.Code == 100042);
					if ((index < 0) || ((index + 1) >= tplist.Count))
						tplist.Add(ptp);
					else
						tplist.Insert(index, ptp);
				}

				// Writes only when one of the two types was missing.
				if (ptp != null)
				{
					// save POI types
					using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Create, FileAccess.Write))
						SavePOITypesList(tplist, pstore);
				}
			}
		}
		catch { }

		// Alert
		if (
			(string.Compare(region, "FR", StringComparison.InvariantCultureIgnoreCase) == 0) ||
			(string.Compare(lang, "fr", StringComparison.InvariantCultureIgnoreCase) == 0)
			)
		{
			// The alert part runs when region is FR or lang is fr, compared case-insensitively,
			// unlike the exact region tests elsewhere in this class. Its failure is caught
			// separately from the POI type step, which may already have been saved.
			try
			{
				if (persistent.FileExists(ALERTSLIST_FILENAME))
				{
					List<Alert> lst;
					bool metric = (units == UnitsType.Metric);
					Alert ala;

					using (var pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Open, FileAccess.Read))
						lst = LoadAlertsList(pstore);

					// ala stays null unless one of the three alerts below is added, and the file
					// is rewritten only in that case.
					ala = null;
					if (!lst.Any(a => a.Codes.Contains(100042)))
					{
						ala = new Alert(100042, POIType.POITypeName(100042, loc), units) { BeeperDistance = (metric ? 400d : 440d), ColorArgb = POIType.POITypeDefaultColor(100042), IconIndex = POIType.POITypeDefaultIcon(100042, region) };
						int index = lst.FindIndex(a => a.Codes.Contains(100050));
						if ((index < 0) || ((index + 1) >= lst.Count))
							lst.Add(ala);
						else
							lst.Insert(index, ala);
					}
					if (!lst.Any(a => a.Codes.Contains(100041)))
					{
						ala = new Alert(100041, POIType.POITypeName(100041, loc), units) { BeeperDistance = (metric ? 400d : 440d), ColorArgb = POIType.POITypeDefaultColor(100041), IconIndex = POIType.POITypeDefaultIcon(100041, region) };
						// Placed in front of the 100042 alert, mirroring the order used for the
						// POI types.
						int index = lst.FindIndex(a => a.Codes.Contains(100042));
						if ((index < 0) || ((index + 1) >= lst.Count))
							lst.Add(ala);
						else
							lst.Insert(index, ala);
					}
					if (!lst.Any(a => a.Codes.Contains(100250)))
					{
						ala = new Alert(100250, POIType.POITypeName(100250, loc), AlertPriority.Medium, units) { VoiceAlert = VoiceAlertType.NameAndDistance, FirstWarningDistance = (metric ? 425d : 402.336d), ContWarningDistance = 0d, BeeperDistance = (metric ? 150 : 164), BeeperSpeed = (metric ? 10d : 6d), PopupWindowType = 4 };
						// The weigh-in-motion alert goes in front of the alert covering 100300
						// when that alert exists and is not last; otherwise it is appended.
						int index = lst.FindIndex(a => a.Codes.Contains(100300));
						if ((index < 0) || ((index + 1) >= lst.Count))
							lst.Add(ala);
						else
							lst.Insert(index, ala);
					}
					if (ala != null)
					{
						// save AlertsList
						using (var pstore = persistent.OpenFile(ALERTSLIST_FILENAME, FileMode.Create, FileAccess.Write))
							SaveAlertsList(lst, pstore);
					}
				}
			}
			catch { }
		}
	}

	/// <summary>
	/// Add car-pooling lane radar POI type
	/// </summary>
	public static void AddRadarDeCovoiturage(string region, string lang)
	{
		// Inserts type 100207 in front of type 100200 when it is absent, using the same append
		// rule as the other upgrades. Saves only if something was added and swallows all errors.
		using var persistent = IsolatedStorageFile.GetUserStoreForApplication();
		try
		{
			if (persistent.FileExists(POITYPES_FILENAME))
			{
				List<POIType> tplist;
				POIType ptp;
				using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Open, FileAccess.Read))
					tplist = LoadPOITypesList(pstore);

				ptp = null;
				if (!tplist.Any(p => p.Code == 100207))
				{
					// The locale string is built only when a type is going to be added.
					var loc = string.Format("{0}-{1}", lang, region);
					ptp = new POIType(POITypeCode.RadarDeCovoiturage, POIType.POITypeName(100207, loc)) { IconIndex = POIType.POITypeDefaultIcon(100207, region), Hidden = (region != "FR") };
					int index = tplist.FindIndex(p => p.Code == 100200);
					if ((index < 0) || ((index + 1) >= tplist.Count))
						tplist.Add(ptp);
					else
						tplist.Insert(index, ptp);
				}

				if (ptp != null)
				{
					// save POI types
					using (var pstore = persistent.OpenFile(POITYPES_FILENAME, FileMode.Create, FileAccess.Write))
						SavePOITypesList(tplist, pstore);
				}
			}
		}
		catch { }
	}

	/// <summary>
	/// Copy the given parameters of an alert to all other alerts
	/// </summary>
	public void ApplyAlertsParameters(Alert from, IList<string> parameters, bool toAllProps)
	{
		// Does nothing when either argument is null. Alerts itself must be loaded.
		if ((from != null) && (parameters != null))
		{
			// The parameter names become a set, which removes duplicates. That set and toAllProps
			// are passed to CopyFrom for every alert other than from, compared by reference.
			var exclude = new HashSet<string>(parameters);
			foreach (var a in Alerts)
				if (a != from)
					a.CopyFrom(from, exclude, toAllProps);
		}
	}

	/// <summary>
	/// Assign speedtraps status ('SpeedtrapStatus.Enabled' or another),
	///   speedtrap violation(s) and default Alert (if any)
	/// </summary>
	public void AssignRadarTypes(IList<Speedtrap> speedtraps)
	{
		// Returns silently when no speedtraps are given or when either table is not loaded.
		if ((speedtraps == null) || (Alerts == null) || (POITypes == null))
			return;

		POIType ptp;

		// Maps each code to its alert. When two alerts list the same code, the later one in Alerts
		// wins.
		var speedtrapAlerts = new Dictionary<int, Alert>();
		foreach (var a in Alerts)
		{
			if (a.Codes != null)
			{
				foreach (var c in a.Codes)
					speedtrapAlerts[c] = a;
			}
		}

		for (int i = 0; i < speedtraps.Count; i++)
		{
			var s = speedtraps[i];
			// A zero type is replaced by the source's DefaultRadarType before any lookup, and the
			// replacement stays on the speedtrap.
			if (s.SpeedtrapType == 0)
				s.SpeedtrapType = s.Source.DefaultRadarType;

			// ptp is set for each speedtrap, so a type found for a previous one cannot carry over
			// to this one.
			if (!POITypes.TryGetValue(s.SpeedtrapType, out ptp))
				ptp = null;

			// An alert on the type takes precedence: it decides the status together with the POI
			// type, and HideOnMap becomes the OR of the alert's and the type's flags.
			if (speedtrapAlerts.TryGetValue(s.SpeedtrapType, out Alert alert))
			{
				s.Alert = alert;
				// Enabled requires an active alert and a type that is missing or not disabled. An
				// active alert on a disabled type yields DisabledByAlert, not DisabledByType.
				if (alert.Active && ((ptp == null) || !ptp.Disabled))
				{
					// The count is on the speedtrap's Source, not on this manager's
					// ActiveSpeedtraps property, and it is only ever increased here.
					s.Source.ActiveSpeedtraps++;
					s.Status = SpeedtrapStatus.Enabled;
				}
				else
					s.Status = SpeedtrapStatus.DisabledByAlert;
				s.HideOnMap = alert.HideOnMap;
				if (ptp != null)
					s.HideOnMap |= ptp.HideOnMap;
			}
			else if (ptp != null)
			{
				// With no alert, the POI type alone decides, and a disabled type marks the
				// speedtrap DisabledByType.
				if (!ptp.Disabled)
				{
					s.Source.ActiveSpeedtraps++;
					s.Status = SpeedtrapStatus.Enabled;
				}
				else
					s.Status = SpeedtrapStatus.DisabledByType;
				s.HideOnMap = ptp.HideOnMap;
			}
			else
			{
				// With neither an alert nor a POI type, the speedtrap is enabled and shown on the
				// map.
				s.Source.ActiveSpeedtraps++;
				s.Status = SpeedtrapStatus.Enabled;
				s.HideOnMap = false;
			}

			// Violation bits come from the POI type when there is one. Without one, the bits of
			// every alert code that has a POI type are ORed into the speedtrap's existing
			// Violations; for an alert on [1, 192] with only 1 in the table, type 1's bits are
			// added. With neither, Violations becomes 2.
			if (ptp == null)
			{
				if ((s.Alert != null) && (s.Alert.Codes != null))
				{
					foreach (var c in s.Alert.Codes)
						if (POITypes.TryGetValue(c, out ptp))
							s.Violations |= ptp.Violations;
				}
				else
					s.Violations = 2u;
			}
			else
				s.Violations = ptp.Violations;
		}
	}

	/// <summary>
	/// Assign data for real-time mobile speedtrap with default Alert (if any)
	/// </summary>
	/// <returns>"True" if speedtrap parameters changed or "False" otherwise</returns>
	public bool AssignRealtimeMobileType(Speedtrap speedtrap)
	{
		bool res = false;

		if (speedtrap != null)
		{
			// Finds the first alert that lists 100400, if there is one.
			var alert = Alerts.FirstOrDefault(a => ((a.Codes != null) && a.Codes.Contains(100400)));
			// Accepted when that alert is active or, failing that, when type 100400 exists and is
			// not disabled. An inactive alert with an enabled type still passes and stays
			// attached. With neither, the speedtrap is left unchanged and false is returned.
			if ((alert != null && alert.Active) || (POITypes.TryGetValue(100400, out POIType ptp) && !ptp.Disabled))
			{
				speedtrap.SpeedtrapType = 100400;
				speedtrap.Alert = alert;
				// Violations is set to 2, the same value AssignRadarTypes uses when no type or
				// alert supplies bits.
				speedtrap.Violations = 2u;
				res = true;
			}
		}

		return res;
	}

	/// <summary>
	/// Add alert to the Alerts list at the end of all alerts with the same priority
	/// </summary>
	/// <returns>returns index of added element </returns>
	public int AddAlert(Alert alert)
	{
		int index;
		lock (_LockObject)
		{
			var pr = alert.Priority;
			// Finds the last alert whose priority value is at least the new one's and inserts
			// right after it. With priority values [2, 2, 1, 0] and a new alert of value 1, the
			// search returns index 2 and the alert lands at 3, after the other value-1 alert.
			if ((index = Alerts.FindLastIndex(a => ((int)a.Priority >= (int)pr))) < 0)
			{
				// When no alert has an equal or higher value, the new one goes first; on an empty
				// list Insert at 0 and Add do the same.
				if (Alerts.Count != 0)
					Alerts.Insert(0, alert);
				else
					Alerts.Add(alert);
				index = 0;
			}
			else if (index == (Alerts.Count - 1))
			{
				// When the match is the last element, the alert is appended and its index is the
				// old count.
				Alerts.Add(alert);
				index++;
			}
			else
				Alerts.Insert(++index, alert);
		}

		return index;
	}

	public void RemoveAlert(Guid id)
	{
		lock (_LockObject)
		{
			// Removes every alert with that Id; an unknown Id leaves the list unchanged.
			Alerts.RemoveAll(a => a.Id == id);
		}
	}

	public void ApplyPopupWindow(Alert alert)
	{
		lock (_LockObject)
		{
			// Copies the popup type and both window positions to every alert, including the given
			// one if it is in the list.
			foreach (var a in Alerts)
			{
				a.PopupWindowType = alert.PopupWindowType;
				a.WindowPositionLandscape = alert.WindowPositionLandscape;
				a.WindowPositionPortrait = alert.WindowPositionPortrait;
			}
		}
	}

	public void ResetState()
	{
		// Empties both collections but keeps them non-null, so LoadPOITypes and LoadAlertsList
		// return true at once afterwards without reading storage.
		POITypes?.Clear();
		Alerts?.Clear();
	}

	public string SpeedtrapName(Speedtrap speedtrap)
	{
		// Looks up the name in this order: the attached alert, then the POI type for the
		// speedtrap's type, then the type with code 1, which must exist in POITypes. A null
		// speedtrap gives null.
		if (speedtrap == null)
			return null;
		else if (speedtrap.Alert != null)
			return speedtrap.Alert.Name;
		else if (POITypes.TryGetValue(speedtrap.SpeedtrapType, out POIType ptp))
			return ptp.Name;
		else
			return POITypes[1].Name;
	}

	public uint Violations(int code)
	{
		// Unknown codes give 0, meaning no violation bits.
		if (POITypes.TryGetValue(code, out POIType ptp))
			return ptp.Violations;
		else
			return 0u;
	}

	public uint Violations(Speedtrap speedtrap, ViolationType mask)
	{
		// The speedtrap's own bits take precedence whenever they are non-zero, and only zero falls
		// back to its type's bits. With Violations 6 and mask 2 the result is 2; with Violations 0
		// the type's bits are masked instead.
		if (speedtrap.Violations != 0u)
			return (speedtrap.Violations & (uint)mask);
		else if (POITypes.TryGetValue(speedtrap.SpeedtrapType, out POIType ptp))
			return (ptp.Violations & (uint)mask);
		else
			return 0u;
	}

	public static bool ViolationSpeedOrUnknown(Speedtrap speedtrap)
	{
		// True for a non-null speedtrap whose bits are zero or include the value 2, the value
		// AssignRadarTypes and AssignRealtimeMobileType assign as a default.
		return ((speedtrap != null) && ((speedtrap.Violations == 0u) || ((speedtrap.Violations & 2u) != 0u)));
	}
}
