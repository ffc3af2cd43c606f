// Prints what the stand-in host objects (stubs/FODM.*.cs) received from a reader: the device
// loader's properties and files, and everything the summary loader was handed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;

namespace Host
{
	public static class Print
	{
		/// <summary>
		/// Indexed by the integer value of the enum; Name prints the bare number for any value
		/// outside the array.
		/// </summary>
		static readonly string[] DomainTypes = { "client", "farm", "field" };
		/// <summary>
		/// Index 0 prints "?"; the others follow the product type's integer values.
		/// </summary>
		static readonly string[] ProductTypes = { "?", "commodity", "chemical", "additive", "carrier", "fungicide", "growth regulator", "insecticide", "fertilizer", "mix", "seed" };
		static readonly string[] ProductForms = { "unknown", "liquid", "dry", "seed", "grain" };

		/// <summary>The device properties with their values, then each listed file.</summary>
		public static void Files(IfoDeviceLoader loader)
		{
			foDevice device = (foDevice)loader.Device;
			Console.WriteLine("device properties:");
			foreach (IfoProperty p in device.Properties)
				Console.WriteLine("  " + p.Key + " = " + p.Value);
			// Printed in addition to the loop below, which then writes nothing.
			if (((foFiles)device.Files).Count == 0)
				Console.WriteLine("no files listed");
			foreach (IfoFile file in device.Files)
			{
				Console.WriteLine("file " + file.Name + (file.Selected ? " (selected)" : ""));
				// The enumerator is only used to test for a first property, so a file with none
				// prints no property line.
				if (file.Properties != null && file.Properties.GetEnumerator().MoveNext())
					Console.WriteLine("  " + Props(file.Properties));
			}
		}

		/// <summary>Everything the summary loader was handed.</summary>
		public static void Summary(IfoSummary3 summary)
		{
			foSummary s = (foSummary)summary;
			if (s.DeviceProperties.Count > 0)
				Console.WriteLine("device properties updated: " + Props(s.DeviceProperties));
			Console.WriteLine("domains: " + s.Domains.Count);
			foreach (foDomain d in s.Domains)
				Console.WriteLine("  " + d.Key + " \"" + d.Name + "\" " + Name(DomainTypes, (int)d.DomainType) + " parent " + Or(d.ParentKey)
					+ " area " + d.ReportedArea + " boundary " + Wkt(d.BoundaryWKT));
			Console.WriteLine("crops: " + s.Crops.Count);
			foreach (foCrop c in s.Crops)
				Console.WriteLine("  " + c.Key + " \"" + c.Name + "\" commodities [" + string.Join(", ", c.Commodities) + "] " + Props(c.Properties));
			Console.WriteLine("products: " + s.Products.Count);
			foreach (foProduct p in s.Products)
			{
				Console.WriteLine("  " + p.Key + " \"" + p.Name + "\" " + Name(ProductTypes, (int)p.ProductType) + ", " + Name(ProductForms, (int)p.ProductForm)
					+ ", unit " + p.AppUOM + (p.SubType != null ? ", subtype " + p.SubType : "") + (p.AltUOM != null ? ", units " + p.AppValue + " / " + p.AltValue : ""));
				foMixElements mix = (foMixElements)p.MixElements;
				// The "mix of" line appears when there is either a quantity or at least one
				// element.
				if (mix.MixQuantity != null || mix.Count > 0)
					Console.WriteLine("    mix of " + mix.MixQuantity);
				foreach (IfoMixElement e in mix)
					Console.WriteLine("    " + (e == mix.Carrier ? "carrier " : "element ") + Key(e.Product) + " " + e.Quantity);
			}
			Console.WriteLine("tasks: " + s.Tasks.Count);
			foreach (foTask t in s.Tasks)
				Console.WriteLine("  " + t.Key + " \"" + t.Name + "\"");
			Console.WriteLine("operators: " + s.Operators.Count);
			foreach (foOperator o in s.Operators)
				Console.WriteLine("  " + o.Key + " \"" + o.Name + "\" " + Props(o.Properties));
			Console.WriteLine("machines: " + s.Machines.Count);
			foreach (foMachine m in s.Machines)
			{
				Console.WriteLine("  " + (m.IsMachine ? "machine " : "implement ") + m.Key + " \"" + m.Name + "\"" + (m.SubType != null ? " subtype " + m.SubType : "")
					+ " max width " + m.MaxWidth + " " + Offset(m.Offset));
				foreach (foContainer c in m.Containers)
					Container(c, "    ");
				// The machine itself is passed as the part, so its sensors and components print
				// under its containers.
				Part(m, "    ");
			}
			Console.WriteLine("regions: " + s.Regions.Count);
			foreach (foRegion r in s.Regions)
				Region(r);
		}

		/// <summary>
		/// Prints a part's sensors, then each component followed by that component's own sensors
		/// and components, two spaces deeper per level.
		/// </summary>
		static void Part(foPart part, string indent)
		{
			foreach (foSensor sensor in part.Sensors)
				Console.WriteLine(indent + (sensor.Master != null ? "slave sensor " : "sensor ") + sensor.Code + " \"" + sensor.Name + "\" " + sensor.SensorType
					+ " unit " + (sensor.Unit == null ? "-" : Unit(sensor.Unit.Unit)) + (sensor.Master != null ? " of " + sensor.Master.Code : "")
					+ (sensor.Container != null ? " into " + sensor.Container.Code : ""));
			foreach (foComponent c in part.Components)
			{
				Console.WriteLine(indent + "component " + c.Code + " \"" + c.Name + "\" " + Offset(c.Offset));
				Part(c, indent + "  ");
			}
		}

		/// <summary>
		/// Nested containers print recursively, two spaces deeper per level.
		/// </summary>
		static void Container(foContainer c, string indent)
		{
			Console.WriteLine(indent + "container " + c.Code + " \"" + c.Name + "\" capacity " + c.Capacity);
			foreach (foContainer sub in c.Containers)
				Container(sub, indent + "  ");
		}

		static void Region(foRegion r)
		{
			Console.WriteLine("  region " + r.Key + " \"" + r.Name + "\" field " + (r.Field == null ? "-" : r.Field.Key + " \"" + r.Field.Name + "\"") + " type " + r.RegionType);
			if (!string.IsNullOrEmpty(r.Notes))
				Console.WriteLine("    notes: " + r.Notes);
			Console.WriteLine("    time: " + Time(r.Extent.Start) + " to " + Time(r.Extent.End));
			if (((foProperties)r.UserProperties).Count > 0)
				Console.WriteLine("    user properties: " + Props(r.UserProperties));
			Console.WriteLine("    machine uses: " + string.Join(", ", r.MachineUses.Select(u => u.Machine.Key)));
			// An operator use with no operator shows "-", followed by the allocation when there is
			// one.
			Console.WriteLine("    operator uses: " + string.Join(", ", r.OperatorUses.Select(u => Or(u.Operator == null ? null : u.Operator.Key) + (u.Allocation == null ? "" : " " + u.Allocation))));
			foreach (foProductUse u in r.ProductUses)
				Console.WriteLine("    product use " + Key(u.Product) + string.Concat(r.ContainerProductUses.Where(l => l.ProductUse == u)
					.Select(l => " into " + (l.ContainerUse == null ? "-" : l.ContainerUse.Key) + " x" + Num(l.Factor))));
			foreach (foContainerUse u in r.ContainerUses)
				Console.WriteLine("    container use " + u.Key + " with sensor uses [" + string.Join(", ", u.SensorUses.Select(x => x.Key)) + "]");
			// Counts sites per state by integer value, ascending, e.g. "0:3, 2:5".
			Console.WriteLine("    sites: " + r.Sites.Count + " (by state: " + string.Join(", ", r.Sites.GroupBy(x => (int)x.State).OrderBy(g => g.Key)
				.Select(g => g.Key + ":" + g.Count())) + ")");
			int i = 0;
			// Sensor uses are matched to each site's SensorValues by position; sites with fewer
			// values are left out of the sum.
			foreach (foSensorUse u in r.SensorUses)
			{
				int n = i++;
				double sum = r.Sites.Where(x => x.SensorValues != null && n < x.SensorValues.Length).Sum(x => x.SensorValues[n]);
				Console.WriteLine("    sensor use " + u.Key + " sum " + Num(sum) + " " + Unit(u.Value.Unit));
			}
			i = 0;
			foreach (foComponentUse u in r.ComponentUses)
			{
				int n = i++;
				// Component uses are matched to each site's Engaged flags by position, the same
				// way.
				Console.WriteLine("    component use " + u.Key + " engaged at " + r.Sites.Count(x => x.Engaged != null && n < x.Engaged.Length && x.Engaged[n]) + " sites");
			}
			foreach (foSite x in r.Sites)
				Site(r, x);
		}

		/// <summary>One site: time, position, state, recording, heading, the four values added with it, and
		/// each sensor use's value.</summary>
		static void Site(foRegion r, foSite x)
		{
			// Time is read as seconds since 1970-01-01, coordinates are rounded to six places, and
			// each value's unit is taken from the same position in Units.
			Console.WriteLine("    site " + Time(new DateTime(1970, 1, 1).AddSeconds(x.Time)) + " at " + Num(x.X, 6) + " " + Num(x.Y, 6) + " state " + (int)x.State
				+ (x.Recording ? " recording" : " not recording") + " heading " + x.Heading
				+ " | " + string.Join(", ", x.Values.Select((v, i) => Num(v) + (x.Units == null ? "" : " " + Unit(x.Units[i]))))
				+ " | " + string.Join(", ", r.SensorUses.Select((u, i) => u.Sensor.Code.TrimStart('/') + " " + (x.SensorValues == null || i >= x.SensorValues.Length ? "-" : Num(x.SensorValues[i])))));
		}

		static string Offset(IfoOffset offset)
		{
			foOffset o = (foOffset)offset;
			return "offset lateral " + o.CenterLateralOffset + ", inline " + o.InlineOffset + ", vertical " + o.VerticalOffset + ", width " + o.Width;
		}

		static string Props(IEnumerable<IfoProperty> properties)
		{
			return string.Join("; ", properties.Select(p => p.Key + "=" + p.Value));
		}

		static string Props(IfoProperties properties)
		{
			return Props(properties.Cast<IfoProperty>());
		}

		static string Unit(MPS_UOM_Units unit)
		{
			string text = foUnits.Of(unit, 0).ToString();
			// A text of "0" means no unit; any other text loses its first two characters.
			return text == "0" ? "(no unit)" : text.Substring(2);
		}

		static string Key(IfoProduct product)
		{
			return product == null ? "-" : product.Key;
		}

		static string Name(string[] names, int value)
		{
			return value >= 0 && value < names.Length ? names[value] : value.ToString(CultureInfo.InvariantCulture);
		}

		static string Or(string text)
		{
			return string.IsNullOrEmpty(text) ? "-" : text;
		}

		static string Num(double value, int digits = 3)
		{
			// Three decimals by default, so 1.23456 prints "1.235"; invariant culture gives a dot
			// separator.
			return Math.Round(value, digits).ToString(CultureInfo.InvariantCulture);
		}

		static string Time(DateTime? time)
		{
			return time == null ? "-" : time.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		static string Wkt(string wkt)
		{
			if (string.IsNullOrEmpty(wkt))
				return "-";
			// A WKT of 500 characters prints its first 160 followed by "... (500 chars)".
			return wkt.Length <= 160 ? wkt : wkt.Substring(0, 160) + "... (" + wkt.Length + " chars)";
		}
	}
}
