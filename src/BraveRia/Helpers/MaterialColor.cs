/*
 * Plain data types for a named color and its list of named variants, each holding a 32-bit color
 * value.
 */
using System.Collections.Generic;

namespace BraveRia.Helpers {

	public class MaterialColorVariant
	{
		public string Name { get; set; }
		public uint Color { get; set; }
	}

	public class MaterialColor
	{
		public string Name { get; set; }
		public int PresentationColorIndex { get; set; }
		public List<MaterialColorVariant> Variants { get; set; }
	}
}
