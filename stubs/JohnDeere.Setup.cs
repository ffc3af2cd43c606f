// Stand-in for the card SDK's setup side (JohnDeere.EIC.Models.RCD setup and spatial streams,
// JohnDeere.EIC.Models.RCD.Setup implements, JohnDeere.EIC.Models.RCD.Spatial guidance lines
// and boundaries, and the factory's Create… members for them): the card's RCD/setup.fds and
// each field's RCD/<field erid>/ImportExport.SpatialCatalog with the boundary and curved track
// shape files it names. Called members only, written from the callers in src/. Every value
// comes from the card's files; the README ("Setup and guidance files") documents the formats.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.ImportExport;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;

namespace JohnDeere.EIC.Models.RCD
{
	/// <summary>The stream of the card's setup.fds (Type Setup).</summary>
	public interface ISetupStream : IRcdStream
	{
		/// <summary>What Import read; Import must have run.</summary>
		ICardSetup Setup { get; }
	}

	/// <summary>
	/// The stream of one field's ImportExport.SpatialCatalog (Type Spatial): the field and its
	/// guidance. Import must have run before any member is read.
	/// </summary>
	public interface IFieldImportExportStream : IRcdStream
	{
		IField Field { get; }
		IEnumerable<IABLine> ABLines { get; }
		IEnumerable<ICircleTrack> CircleTracks { get; }
		/// <summary>The catalog's first curved track line, null when it names none.</summary>
		ICurvedTrackLine CurvedTrackLine { get; }
	}
}

namespace JohnDeere.EIC.Models.RCD.Enums
{
	/// <summary>The implement types the SDK knows without a card.</summary>
	public enum ImplementType
	{
		Aerator = 1,
	}

	public enum BoundaryType
	{
		BoundaryType_Farm = 1,
	}
}

namespace JohnDeere.EIC.Models.RCD.Setup
{
	/// <summary>The card's setup (setup.fds): the entities of a setup and the implements.</summary>
	public interface ICardSetup : ISetup
	{
		IList<IImplement> Implements { get; }
	}

	public interface IImplement
	{
		string Name { get; }
		string SerialNumber { get; }
		Guid ID { get; }
	}

	/// <summary>An implement's type: from the card (an ImplementType) or out of the box.</summary>
	public interface IImplementType
	{
		string Name { get; }
	}
}

namespace JohnDeere.EIC.Models.RCD.Spatial
{
	public interface IABLine
	{
		string Name { get; }
		/// <summary>The catalog's hostId text, "" when it gives none.</summary>
		string HostID { get; }
		Guid ID { get; }
	}

	public interface ICircleTrack
	{
		string Name { get; }
		string HostID { get; }
		Guid ID { get; }
	}

	public interface ICurvedTrackLine
	{
		/// <summary>The catalog's fileName, as written there.</summary>
		string FileName { get; }
		string HostID { get; }
		Guid ID { get; }
	}

	/// <summary>
	/// A field boundary. Set FileName (relative to the field folder RCD/&lt;erid&gt;/, or a full
	/// path), then ImportSpatialLayer reads the shape file into ShapeLayer.
	/// </summary>
	public interface IBoundary
	{
		string FileName { get; set; }
		void ImportSpatialLayer();
		/// <summary>Null until ImportSpatialLayer has run.</summary>
		IShapeLayer ShapeLayer { get; }
	}

	/// <summary>Minimum bounding rectangle: its extents and the units of X and Y.</summary>
	public interface IMBR
	{
	}
}

namespace JohnDeere.EIC.SpatialTools.Interfaces
{
	/// <summary>The shapes of a boundary; the cursor members move over them.</summary>
	public interface IShapeLayer : IShapeIterator
	{
		int ShapeCount { get; }
	}
}

namespace JohnDeere.EIC.ModelsImpl.Factories
{
	public partial class GS2ModelFactory
	{
		public IImplement CreateImplement(string name, string serialNumber, IImplementType type)
		{
			return new RcdImplement(name, serialNumber, Guid.NewGuid(), (RcdImplementType)type);
		}

		public IImplementType CreateOutOfBoxImplementType(ImplementType type)
		{
			return RcdImplementType.OutOfBox(type);
		}

		/// <param name="fieldId">Null: no field.</param>
		/// <param name="id">Null: a new id.</param>
		/// <param name="hostId">Null: "".</param>
		public IABLine CreateABLine(string name, GuidancePoint pointA, GuidancePoint pointB, GuidanceMeasure heading, Guid? fieldId, Guid? id, string hostId)
		{
			RcdABLine line = new RcdABLine();
			line.Name = name ?? "";
			line.A = pointA;
			line.B = pointB;
			line.Heading = heading;
			line.FieldID = fieldId ?? Guid.Empty;
			line.ID = id ?? Guid.NewGuid();
			line.HostID = hostId ?? "";
			return line;
		}

		public ICircleTrack CreateCircleTrack(string name, GuidancePoint center, GuidanceMeasure radius, Guid? fieldId, Guid? id, string hostId)
		{
			RcdCircleTrack track = new RcdCircleTrack();
			track.Name = name ?? "";
			track.Center = center;
			track.Radius = radius;
			track.FieldID = fieldId ?? Guid.Empty;
			track.ID = id ?? Guid.NewGuid();
			track.HostID = hostId ?? "";
			return track;
		}

		/// <param name="points">Lon/lat points in arcdeg; null: none.</param>
		public ICurvedTrackLine CreateCurvedTrackLine(string fileName, List<GuidancePoint> points, Guid? id, string hostId)
		{
			RcdCurvedTrackLine track = new RcdCurvedTrackLine();
			track.FileName = fileName ?? "";
			if (points != null)
			{
				track.Points.AddRange(points);
			}
			track.ID = id ?? Guid.NewGuid();
			track.HostID = hostId ?? "";
			return track;
		}

		/// <summary>The boundary's shape file is looked up under this factory's RCD folder.</summary>
		public IBoundary CreateBoundary(BoundaryType type, Guid fieldErid, IMBR mbr)
		{
			return new RcdBoundary(type, fieldErid, (RcdMBR)mbr, RcdFolder);
		}

		public IMBR CreateMBR(string xUnit, string yUnit, double minX, double minY, double maxX, double maxY)
		{
			RcdMBR mbr = new RcdMBR();
			mbr.XUnit = xUnit ?? "";
			mbr.YUnit = yUnit ?? "";
			mbr.MinX = minX;
			mbr.MinY = minY;
			mbr.MaxX = maxX;
			mbr.MaxY = maxY;
			return mbr;
		}
	}
}

namespace JohnDeere.EIC.ModelsImpl
{
	internal static class SetupStreams
	{
		internal const string SetupFileName = "setup.fds";
		internal const string CatalogFileName = "ImportExport.SpatialCatalog";

		/// <summary>
		/// The setup stream of &lt;rcdFolder&gt;/setup.fds when it exists, then one spatial stream
		/// per field folder &lt;rcdFolder&gt;/&lt;erid&gt;/ (a folder named by a Guid) that holds
		/// ImportExport.SpatialCatalog, in folder name order.
		/// </summary>
		internal static IEnumerable<IRcdStream> Find(string rcdFolder)
		{
			List<IRcdStream> streams = new List<IRcdStream>();
			if (string.IsNullOrEmpty(rcdFolder) || !Directory.Exists(rcdFolder))
			{
				return streams;
			}
			string setupFile = Path.Combine(rcdFolder, SetupFileName);
			if (File.Exists(setupFile))
			{
				streams.Add(new SetupStream(setupFile));
			}
			string[] folders = Directory.GetDirectories(rcdFolder);
			Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
			foreach (string folder in folders)
			{
				Guid erid;
				if (Guid.TryParse(Path.GetFileName(folder), out erid) && File.Exists(Path.Combine(folder, CatalogFileName)))
				{
					streams.Add(new FieldImportExportStream(rcdFolder, folder, erid));
				}
			}
			return streams;
		}
	}
}

namespace JohnDeere.EIC.ModelsImpl.ImportExport
{
	/// <summary>A point of a guidance line: latitude and longitude in arcdeg.</summary>
	public class GuidancePoint
	{
		public GuidancePoint()
		{
		}

		public GuidancePoint(double lat, double lon)
		{
			Lat = lat;
			Lon = lon;
		}

		[XmlAttribute("lat")]
		public double Lat { get; set; }

		[XmlAttribute("lon")]
		public double Lon { get; set; }
	}

	/// <summary>A value with the card's unit string, e.g. a heading in "arcdeg" or a radius in "m".</summary>
	public class GuidanceMeasure
	{
		public GuidanceMeasure()
		{
			Unit = "";
		}

		public GuidanceMeasure(double value, string unit)
		{
			Value = value;
			Unit = unit ?? "";
		}

		[XmlAttribute("value")]
		public double Value { get; set; }

		[XmlAttribute("sourceUOM")]
		public string Unit { get; set; }
	}

	[XmlRoot("ImplementType")]
	public class RcdImplementType : IImplementType
	{
		public RcdImplementType()
		{
			Name = "";
		}

		public string Name { get; set; }

		/// <summary>The ImplementType's erid; Guid.Empty for an out-of-box type.</summary>
		public Guid ID { get; set; }

		/// <summary>Set for an out-of-box type only.</summary>
		public ImplementType? OutOfBoxType { get; set; }

		internal static RcdImplementType OutOfBox(ImplementType type)
		{
			RcdImplementType result = new RcdImplementType();
			result.Name = type.ToString();
			result.OutOfBoxType = type;
			return result;
		}
	}

	[XmlRoot("Implement")]
	public class RcdImplement : IImplement
	{
		public RcdImplement()
		{
			Name = "";
			SerialNumber = "";
		}

		internal RcdImplement(string name, string serialNumber, Guid id, RcdImplementType type)
		{
			Name = name ?? "";
			SerialNumber = serialNumber ?? "";
			ID = id;
			Type = type;
		}

		public string Name { get; set; }

		public string SerialNumber { get; set; }

		public Guid ID { get; set; }

		/// <summary>Null when the card's implementTypeRef names no ImplementType.</summary>
		public RcdImplementType Type { get; set; }
	}

	[XmlRoot("ABLine")]
	public class RcdABLine : IABLine
	{
		public RcdABLine()
		{
			Name = "";
			HostID = "";
		}

		public string Name { get; set; }

		public string HostID { get; set; }

		public Guid ID { get; set; }

		public Guid FieldID { get; set; }

		/// <summary>Point A (the catalog's Start).</summary>
		public GuidancePoint A { get; set; }

		/// <summary>Point B (the catalog's End).</summary>
		public GuidancePoint B { get; set; }

		/// <summary>Null when the catalog gives none.</summary>
		public GuidanceMeasure Heading { get; set; }
	}

	[XmlRoot("CircleTrack")]
	public class RcdCircleTrack : ICircleTrack
	{
		public RcdCircleTrack()
		{
			Name = "";
			HostID = "";
		}

		public string Name { get; set; }

		public string HostID { get; set; }

		public Guid ID { get; set; }

		public Guid FieldID { get; set; }

		public GuidancePoint Center { get; set; }

		public GuidanceMeasure Radius { get; set; }
	}

	[XmlRoot("CurvedTrackLine")]
	public class RcdCurvedTrackLine : ICurvedTrackLine
	{
		public RcdCurvedTrackLine()
		{
			FileName = "";
			Name = "";
			HostID = "";
			Points = new List<GuidancePoint>();
		}

		public string FileName { get; set; }

		/// <summary>The catalog's name, "" when it gives none.</summary>
		public string Name { get; set; }

		public string HostID { get; set; }

		public Guid ID { get; set; }

		public Guid FieldID { get; set; }

		/// <summary>The points of the .fdShape file, in file order.</summary>
		[XmlArrayItem("Point")]
		public List<GuidancePoint> Points { get; set; }
	}

	public class RcdMBR : IMBR
	{
		public string XUnit { get; set; }

		public string YUnit { get; set; }

		public double MinX { get; set; }

		public double MinY { get; set; }

		public double MaxX { get; set; }

		public double MaxY { get; set; }
	}

	internal class RcdBoundary : IBoundary
	{
		private readonly string _rcdFolder;

		internal RcdBoundary(BoundaryType type, Guid fieldErid, RcdMBR mbr, string rcdFolder)
		{
			Type = type;
			FieldID = fieldErid;
			MBR = mbr ?? new RcdMBR();
			_rcdFolder = rcdFolder ?? "";
			FileName = "";
		}

		public BoundaryType Type { get; private set; }

		public Guid FieldID { get; private set; }

		/// <summary>After ImportSpatialLayer: the extents of the points read.</summary>
		public RcdMBR MBR { get; private set; }

		public string FileName { get; set; }

		public IShapeLayer ShapeLayer { get; private set; }

		/// <summary>
		/// Reads &lt;RCD folder&gt;/&lt;field erid&gt;/&lt;FileName&gt; (FileName itself when it is
		/// a full path). X and Y take the file's units, else the MBR's.
		/// </summary>
		public void ImportSpatialLayer()
		{
			if (string.IsNullOrEmpty(FileName))
			{
				throw new InvalidOperationException("The boundary has no FileName.");
			}
			string path = Path.IsPathRooted(FileName) ? FileName : ShapeText.InsideFolder(Path.Combine(_rcdFolder, FieldID.ToString()), FileName);
			ShapeText text = ShapeText.Read(path);
			string xUnit = text.XUnit ?? MBR.XUnit ?? "";
			string yUnit = text.YUnit ?? MBR.YUnit ?? "";
			List<IShape> shapes = new List<IShape>();
			bool first = true;
			foreach (List<List<double[]>> shape in text.Shapes)
			{
				List<IPart> parts = new List<IPart>();
				foreach (List<double[]> part in shape)
				{
					List<IPoint> points = new List<IPoint>();
					foreach (double[] xy in part)
					{
						points.Add(new ShapePoint(new VariableNumber(xy[0], xUnit), new VariableNumber(xy[1], yUnit)));
						if (first)
						{
							MBR.MinX = MBR.MaxX = xy[0];
							MBR.MinY = MBR.MaxY = xy[1];
							first = false;
						}
						else
						{
							MBR.MinX = Math.Min(MBR.MinX, xy[0]);
							MBR.MaxX = Math.Max(MBR.MaxX, xy[0]);
							MBR.MinY = Math.Min(MBR.MinY, xy[1]);
							MBR.MaxY = Math.Max(MBR.MaxY, xy[1]);
						}
					}
					parts.Add(new ShapePart(points));
				}
				shapes.Add(new ShapeItem(parts));
			}
			MBR.XUnit = xUnit;
			MBR.YUnit = yUnit;
			ShapeLayer = new ShapeLayerList(shapes);
		}
	}

	/// <summary>A cursor over a list: before the first item until MoveNext, null past the last.</summary>
	internal class Cursor<T> where T : class
	{
		private readonly List<T> _items;
		private int _index = -1;

		internal Cursor(List<T> items)
		{
			_items = items;
		}

		internal int Count
		{
			get { return _items.Count; }
		}

		internal void Reset()
		{
			_index = -1;
		}

		internal bool MoveNext()
		{
			if (_index < _items.Count)
			{
				_index++;
			}
			return _index < _items.Count;
		}

		internal T Current
		{
			get { return _index >= 0 && _index < _items.Count ? _items[_index] : null; }
		}
	}

	internal class ShapeLayerList : IShapeLayer
	{
		private readonly Cursor<IShape> _shapes;

		internal ShapeLayerList(List<IShape> shapes)
		{
			_shapes = new Cursor<IShape>(shapes);
		}

		public int ShapeCount
		{
			get { return _shapes.Count; }
		}

		public void ResetShapeCursor()
		{
			_shapes.Reset();
		}

		public bool MoveToNextShape()
		{
			return _shapes.MoveNext();
		}

		public IShape CurrentShape
		{
			get { return _shapes.Current; }
		}
	}

	internal class ShapeItem : IShape
	{
		private readonly Cursor<IPart> _parts;

		internal ShapeItem(List<IPart> parts)
		{
			_parts = new Cursor<IPart>(parts);
		}

		public void ResetPartCursor()
		{
			_parts.Reset();
		}

		public bool MoveToNextPart()
		{
			return _parts.MoveNext();
		}

		public IPart CurrentPart
		{
			get { return _parts.Current; }
		}
	}

	internal class ShapePart : IPart
	{
		private readonly Cursor<IPoint> _points;

		internal ShapePart(List<IPoint> points)
		{
			_points = new Cursor<IPoint>(points);
		}

		public void ResetPointCursor()
		{
			_points.Reset();
		}

		public bool MoveToNextPoint()
		{
			return _points.MoveNext();
		}

		public IPoint CurrentPoint
		{
			get { return _points.Current; }
		}
	}

	internal class ShapePoint : IPoint
	{
		internal ShapePoint(VariableNumber x, VariableNumber y)
		{
			X = x;
			Y = y;
		}

		public VariableNumber X { get; private set; }

		public VariableNumber Y { get; private set; }
	}

	/// <summary>
	/// A shape text file (boundary files and curved track .fdShape files): "#" comments and blank
	/// lines are skipped; "units X Y" names the units of X and Y; "ring" (or "line") starts a
	/// new shape whose first part follows; "hole" starts a further part of the current shape;
	/// every other line is one point "X Y" (longitude, latitude), invariant culture. Points before
	/// any keyword start a shape of their own.
	/// </summary>
	internal class ShapeText
	{
		internal string XUnit;
		internal string YUnit;
		internal readonly List<List<List<double[]>>> Shapes = new List<List<List<double[]>>>();

		internal static ShapeText Read(string path)
		{
			ShapeText result = new ShapeText();
			List<List<double[]>> shape = null;
			List<double[]> part = null;
			int lineNumber = 0;
			foreach (string raw in File.ReadAllLines(path))
			{
				lineNumber++;
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
				{
					continue;
				}
				string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				string keyword = words[0].ToLowerInvariant();
				if (keyword == "units" && words.Length == 3)
				{
					result.XUnit = words[1];
					result.YUnit = words[2];
				}
				else if ((keyword == "ring" || keyword == "line") && words.Length == 1)
				{
					shape = new List<List<double[]>>();
					result.Shapes.Add(shape);
					part = new List<double[]>();
					shape.Add(part);
				}
				else if (keyword == "hole" && words.Length == 1)
				{
					if (shape == null)
					{
						throw new InvalidDataException(path + ":" + lineNumber + ": \"hole\" before any ring.");
					}
					part = new List<double[]>();
					shape.Add(part);
				}
				else
				{
					double x;
					double y;
					if (words.Length != 2 || !TryNumber(words[0], out x) || !TryNumber(words[1], out y))
					{
						throw new InvalidDataException(path + ":" + lineNumber + ": expected \"X Y\", a keyword or a comment: " + line);
					}
					if (part == null)
					{
						shape = new List<List<double[]>>();
						result.Shapes.Add(shape);
						part = new List<double[]>();
						shape.Add(part);
					}
					part.Add(new double[] { x, y });
				}
			}
			return result;
		}

		private static bool TryNumber(string text, out double value)
		{
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>The path of fileName inside folder; a name that leads outside it throws.</summary>
		internal static string InsideFolder(string folder, string fileName)
		{
			if (Path.DirectorySeparatorChar == '/')
			{
				fileName = fileName.Replace('\\', '/');
			}
			string root = Path.GetFullPath(folder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			string path = Path.GetFullPath(Path.Combine(folder, fileName));
			if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("\"" + fileName + "\" lies outside " + folder);
			}
			return path;
		}
	}

	/// <summary>Attribute reading shared by the setup and catalog readers.</summary>
	internal static class SetupXml
	{
		internal static XmlDocument Load(string path)
		{
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.Load(path);
			return document;
		}

		internal static string Text(XmlNode node, string name)
		{
			XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
			return attribute == null ? "" : attribute.Value;
		}

		/// <summary>Guid.Empty when the attribute is absent or no Guid.</summary>
		internal static Guid Id(XmlNode node, string name)
		{
			Guid id;
			return Guid.TryParse(Text(node, name), out id) ? id : Guid.Empty;
		}

		/// <summary>A number attribute; absent or not a number throws, naming the element.</summary>
		internal static double Number(XmlNode node, string name, string file)
		{
			double value;
			if (!double.TryParse(Text(node, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				throw new InvalidDataException(file + ": " + node.Name + " needs a number in \"" + name + "\".");
			}
			return value;
		}

		/// <summary>The first child element with this local name, or null.</summary>
		internal static XmlNode Child(XmlNode node, string localName)
		{
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element && child.LocalName == localName)
				{
					return child;
				}
			}
			return null;
		}

		/// <summary>A child element with lat and lon attributes, or null when absent.</summary>
		internal static GuidancePoint Point(XmlNode node, string localName, string file)
		{
			XmlNode child = Child(node, localName);
			return child == null ? null : new GuidancePoint(Number(child, "lat", file), Number(child, "lon", file));
		}

		/// <summary>A child element with value and sourceUOM attributes, or null when absent.</summary>
		internal static GuidanceMeasure Measure(XmlNode node, string localName, string file)
		{
			XmlNode child = Child(node, localName);
			return child == null ? null : new GuidanceMeasure(Number(child, "value", file), Text(child, "sourceUOM"));
		}
	}

	public class SetupEntity : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>, IClient, IFarm, IMachine
	{
		internal SetupEntity(XmlNode node)
		{
			ID = SetupXml.Id(node, "erid");
			Name = SetupXml.Text(node, "name");
			SerialNumber = SetupXml.Text(node, "serialNumber");
		}

		public Guid ID { get; private set; }

		public string Name { get; private set; }

		public string SerialNumber { get; private set; }
	}

	public class SetupField : IField
	{
		internal SetupField(Guid id, string name, IFarm farm)
		{
			ID = id;
			Name = name;
			Farm = farm;
		}

		public Guid ID { get; private set; }

		public string Name { get; private set; }

		/// <summary>Null when farmRef names no Farm of setup.fds.</summary>
		public IFarm Farm { get; private set; }
	}

	/// <summary>
	/// setup.fds read by tag name as the plug-in reads it: Client, Farm, Field (farmRef), Machine,
	/// Implement (serialNumber, implementTypeRef naming an ImplementType), each with erid and name.
	/// </summary>
	public class SetupFile : ICardSetup
	{
		internal SetupFile(string path)
		{
			XmlDocument document = SetupXml.Load(path);
			Clients = new List<IClient>();
			foreach (XmlNode node in document.GetElementsByTagName("Client"))
			{
				Clients.Add(new SetupEntity(node));
			}
			List<IFarm> farms = new List<IFarm>();
			foreach (XmlNode node in document.GetElementsByTagName("Farm"))
			{
				farms.Add(new SetupEntity(node));
			}
			Farms = farms;
			Fields = new List<IField>();
			foreach (XmlNode node in document.GetElementsByTagName("Field"))
			{
				Guid farmRef = SetupXml.Id(node, "farmRef");
				IFarm farm = farms.Find(f => f.ID == farmRef && farmRef != Guid.Empty);
				Fields.Add(new SetupField(SetupXml.Id(node, "erid"), SetupXml.Text(node, "name"), farm));
			}
			Machines = new List<IMachine>();
			foreach (XmlNode node in document.GetElementsByTagName("Machine"))
			{
				Machines.Add(new SetupEntity(node));
			}
			Dictionary<Guid, RcdImplementType> types = new Dictionary<Guid, RcdImplementType>();
			foreach (XmlNode node in document.GetElementsByTagName("ImplementType"))
			{
				RcdImplementType type = new RcdImplementType();
				type.ID = SetupXml.Id(node, "erid");
				type.Name = SetupXml.Text(node, "name");
				types[type.ID] = type;
			}
			Implements = new List<IImplement>();
			foreach (XmlNode node in document.GetElementsByTagName("Implement"))
			{
				RcdImplementType type;
				types.TryGetValue(SetupXml.Id(node, "implementTypeRef"), out type);
				Implements.Add(new RcdImplement(SetupXml.Text(node, "name"), SetupXml.Text(node, "serialNumber"), SetupXml.Id(node, "erid"), type));
			}
		}

		public IList<IClient> Clients { get; private set; }

		public IEnumerable<IFarm> Farms { get; private set; }

		public IList<IField> Fields { get; private set; }

		public IList<IMachine> Machines { get; private set; }

		public IList<IImplement> Implements { get; private set; }
	}

	internal class SetupStream : ISetupStream
	{
		private readonly string _path;
		private SetupFile _setup;

		internal SetupStream(string path)
		{
			_path = path;
		}

		public string Name
		{
			get { return Path.GetFileName(_path); }
		}

		public TargetStreamType Type
		{
			get { return TargetStreamType.Setup; }
		}

		public ICardSetup Setup
		{
			get
			{
				if (_setup == null)
				{
					throw new InvalidOperationException(Name + ": Import has not run.");
				}
				return _setup;
			}
		}

		public void Import()
		{
			_setup = new SetupFile(_path);
		}

		public void Release()
		{
			_setup = null;
		}
	}

	/// <summary>
	/// One field folder's ImportExport.SpatialCatalog: its ABLine, CircleTrack and
	/// CurvedTrackLine elements (any namespace), and the field named by the folder, with its
	/// name and farm from setup.fds when that lists it.
	/// </summary>
	internal class FieldImportExportStream : IFieldImportExportStream
	{
		private readonly string _rcdFolder;
		private readonly string _folder;
		private readonly Guid _erid;
		private bool _imported;
		private IField _field;
		private List<IABLine> _abLines;
		private List<ICircleTrack> _circleTracks;
		private ICurvedTrackLine _curvedTrackLine;

		internal FieldImportExportStream(string rcdFolder, string folder, Guid erid)
		{
			_rcdFolder = rcdFolder;
			_folder = folder;
			_erid = erid;
		}

		public string Name
		{
			get { return Path.Combine(Path.GetFileName(_folder), SetupStreams.CatalogFileName); }
		}

		public TargetStreamType Type
		{
			get { return TargetStreamType.Spatial; }
		}

		public IField Field
		{
			get { Check(); return _field; }
		}

		public IEnumerable<IABLine> ABLines
		{
			get { Check(); return _abLines; }
		}

		public IEnumerable<ICircleTrack> CircleTracks
		{
			get { Check(); return _circleTracks; }
		}

		public ICurvedTrackLine CurvedTrackLine
		{
			get { Check(); return _curvedTrackLine; }
		}

		public void Import()
		{
			string catalog = Path.Combine(_folder, SetupStreams.CatalogFileName);
			XmlDocument document = SetupXml.Load(catalog);
			_field = FindField();
			_abLines = new List<IABLine>();
			_circleTracks = new List<ICircleTrack>();
			_curvedTrackLine = null;
			foreach (XmlNode node in document.SelectNodes("//*[local-name()='ABLine' or local-name()='CircleTrack' or local-name()='CurvedTrackLine']"))
			{
				if (node.LocalName == "ABLine")
				{
					RcdABLine line = new RcdABLine();
					line.Name = SetupXml.Text(node, "name");
					line.ID = SetupXml.Id(node, "erid");
					line.HostID = SetupXml.Text(node, "hostId");
					line.FieldID = _erid;
					line.A = SetupXml.Point(node, "Start", catalog);
					line.B = SetupXml.Point(node, "End", catalog);
					line.Heading = SetupXml.Measure(node, "Heading", catalog);
					_abLines.Add(line);
				}
				else if (node.LocalName == "CircleTrack")
				{
					RcdCircleTrack track = new RcdCircleTrack();
					track.Name = SetupXml.Text(node, "name");
					track.ID = SetupXml.Id(node, "erid");
					track.HostID = SetupXml.Text(node, "hostId");
					track.FieldID = _erid;
					track.Center = SetupXml.Point(node, "Center", catalog);
					track.Radius = SetupXml.Measure(node, "Radius", catalog);
					_circleTracks.Add(track);
				}
				else if (_curvedTrackLine == null)
				{
					_curvedTrackLine = ReadCurvedTrackLine(node, catalog);
				}
			}
			_imported = true;
		}

		public void Release()
		{
			_imported = false;
			_field = null;
			_abLines = null;
			_circleTracks = null;
			_curvedTrackLine = null;
		}

		private void Check()
		{
			if (!_imported)
			{
				throw new InvalidOperationException(Name + ": Import has not run.");
			}
		}

		/// <summary>The points come from the .fdShape file named by fileName (its extension made .fdShape).</summary>
		private RcdCurvedTrackLine ReadCurvedTrackLine(XmlNode node, string catalog)
		{
			RcdCurvedTrackLine track = new RcdCurvedTrackLine();
			track.FileName = SetupXml.Text(node, "fileName");
			track.Name = SetupXml.Text(node, "name");
			track.ID = SetupXml.Id(node, "erid");
			track.HostID = SetupXml.Text(node, "hostId");
			track.FieldID = _erid;
			if (track.FileName.Length == 0)
			{
				throw new InvalidDataException(catalog + ": CurvedTrackLine needs a fileName.");
			}
			string path = ShapeText.InsideFolder(_folder, Path.ChangeExtension(track.FileName, "fdShape"));
			ShapeText text = ShapeText.Read(path);
			if ((text.XUnit != null && text.XUnit != "arcdeg") || (text.YUnit != null && text.YUnit != "arcdeg"))
			{
				throw new InvalidDataException(path + ": a curved track's points are longitude and latitude in arcdeg.");
			}
			foreach (List<List<double[]>> shape in text.Shapes)
			{
				foreach (List<double[]> part in shape)
				{
					foreach (double[] xy in part)
					{
						track.Points.Add(new GuidancePoint(xy[1], xy[0]));
					}
				}
			}
			return track;
		}

		private IField FindField()
		{
			string setupFile = Path.Combine(_rcdFolder, SetupStreams.SetupFileName);
			if (File.Exists(setupFile))
			{
				foreach (IField field in new SetupFile(setupFile).Fields)
				{
					if (field.ID == _erid)
					{
						return field;
					}
				}
			}
			return new SetupField(_erid, "", null);
		}
	}
}
