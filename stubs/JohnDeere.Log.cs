// Stand-in for the card SDK's factories, card model and log streams (JohnDeere.EIC.ModelsImpl…,
// JohnDeere.EIC.Models.RCD.RcdCardModel, RCDLogFile): opens a GS2 or GS3 card folder, lists its
// streams, and builds each log's model from the card's files: the log (<log>.fdl) and its
// logged points (<log>.fdd), in the plain XML the README describes. Every value comes from those
// files; the stand-in converts no units and computes nothing but what the README states.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.ModelsImpl;
using JohnDeere.EIC.ModelsImpl.LogData;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;

namespace JohnDeere.EIC.ModelsImpl.Factories
{
	/// <summary>Opens a card's RCD folder. Partial: the setup side adds its Create… members.</summary>
	public partial class RcdModelFactory
	{
		/// <summary>The RCD folder the card model is built from ("" when none is chosen).</summary>
		internal string RcdFolder { get; set; }

		internal Guid HostId { get; set; }

		public RcdCardModel CreateCardModel()
		{
			return new RcdCardModel(RcdFolder ?? "");
		}
	}

	/// <summary>A GS2 card: the folder given is the card's RCD folder.</summary>
	public partial class GS2ModelFactory : RcdModelFactory
	{
		public static GS2ModelFactory Create(string rcdFolder, Guid hostId)
		{
			GS2ModelFactory factory = new GS2ModelFactory();
			factory.RcdFolder = CardPath.Local(rcdFolder);
			factory.HostId = hostId;
			return factory;
		}
	}

	/// <summary>A card with profiles: Profiles/&lt;profile&gt;/RCD in the card folder.</summary>
	public partial class RcdProfileModelFactory : RcdModelFactory
	{
		internal string CardFolder { get; set; }

		/// <summary>The folder names under &lt;card&gt;/Profiles, sorted; none without that folder.</summary>
		public IEnumerable<string> AvailableProfiles
		{
			get
			{
				List<string> names = new List<string>();
				string profiles = Path.Combine(CardFolder ?? "", "Profiles");
				if (Directory.Exists(profiles))
				{
					foreach (string folder in Directory.GetDirectories(profiles))
						names.Add(Path.GetFileName(folder));
				}
				names.Sort(StringComparer.OrdinalIgnoreCase);
				return names;
			}
		}

		/// <summary>Makes &lt;card&gt;/Profiles/&lt;profile&gt;/RCD the folder CreateCardModel reads.</summary>
		public void SelectProfile(string profile)
		{
			RcdFolder = Path.Combine(Path.Combine(Path.Combine(CardFolder ?? "", "Profiles"), profile), "RCD");
		}
	}

	/// <summary>A GS3 card: the folder given is the card folder, holding Profiles/.</summary>
	public partial class GS3ModelFactory : RcdProfileModelFactory
	{
		/// <param name="option1">Kept out of use: the plug-in passes true.</param>
		/// <param name="option2">Kept out of use: the plug-in passes false.</param>
		public static GS3ModelFactory Create(string cardFolder, Guid hostId, bool option1, bool option2)
		{
			GS3ModelFactory factory = new GS3ModelFactory();
			factory.CardFolder = CardPath.Local(cardFolder);
			factory.RcdFolder = "";
			factory.HostId = hostId;
			return factory;
		}
	}
}

namespace JohnDeere.EIC.Models.RCD
{
	/// <summary>
	/// The streams of one RCD folder: one log stream per &lt;log&gt;.fdl (sorted by file name), then
	/// the setup and spatial streams the setup side finds.
	/// </summary>
	public class RcdCardModel
	{
		private readonly string _rcdFolder;

		private List<IRcdStream> _streams;

		internal RcdCardModel(string rcdFolder)
		{
			_rcdFolder = rcdFolder;
		}

		public IList<IRcdStream> GetAllStreams()
		{
			if (_streams == null)
			{
				List<IRcdStream> streams = new List<IRcdStream>();
				if (_rcdFolder.Length > 0 && Directory.Exists(_rcdFolder))
				{
					List<string> logs = new List<string>();
					foreach (string file in Directory.GetFiles(_rcdFolder))
					{
						if (string.Equals(Path.GetExtension(file), ".fdl", StringComparison.OrdinalIgnoreCase))
							logs.Add(file);
					}
					logs.Sort(StringComparer.OrdinalIgnoreCase);
					foreach (string log in logs)
						streams.Add(new RCDLogFile(log));
				}
				streams.AddRange(SetupStreams.Find(_rcdFolder));
				_streams = streams;
			}
			return new List<IRcdStream>(_streams);
		}

		public IList<IRcdStream> GetStreams(TargetStreamType type)
		{
			return GetAllStreams().Where(s => s.Type == type).ToList();
		}
	}
}

namespace JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common
{
	/// <summary>
	/// One log stream: &lt;log&gt;.fdl holds the log model, &lt;log&gt;.fdd (same name) its logged
	/// points. Import reads the .fdl; ProcessSpatialLayers (importing first if needed) reads the
	/// .fdd into each task region's spatial layer; Release drops both.
	/// </summary>
	public class RCDLogFile : ILogStream
	{
		private readonly List<ILogBlock> _blocks = new List<ILogBlock>();

		private bool _imported;

		internal RCDLogFile(string fdlPath)
		{
			FilePath = fdlPath;
		}

		/// <summary>The .fdl file.</summary>
		public string FilePath { get; private set; }

		/// <summary>The log's file name without extension.</summary>
		public string Name
		{
			get { return Path.GetFileNameWithoutExtension(FilePath); }
		}

		public TargetStreamType Type
		{
			get { return TargetStreamType.Log; }
		}

		/// <summary>The .fdl root's created attribute; DateTime.MinValue when it has none.</summary>
		public DateTime CreatedDateTime
		{
			get
			{
				string created = LogXml.Attr(XDocument.Load(FilePath).Root, "created");
				return created == null ? DateTime.MinValue : LogXml.Time(created);
			}
		}

		public IList<ILogBlock> LogBlocks
		{
			get { return _blocks.AsReadOnly(); }
		}

		public void Import()
		{
			_blocks.Clear();
			_blocks.AddRange(LogReader.ReadBlocks(FilePath));
			_imported = true;
		}

		public void ProcessSpatialLayers()
		{
			ProcessSpatialLayers(new EquipmentDynamicsInfo(false, false));
		}

		public void ProcessSpatialLayers(EquipmentDynamicsInfo info)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			if (!_imported)
				Import();
			Dictionary<Guid, List<PointRecord>> records = LogReader.ReadRecords(Path.ChangeExtension(FilePath, ".fdd"));
			foreach (LogBlock block in _blocks)
			{
				List<PointRecord> points;
				if (!records.TryGetValue(block.Region.ID, out points))
					points = new List<PointRecord>();
				block.Region.Layer.Load(points, block.Config.AllSections, info);
			}
		}

		public void Release()
		{
			_blocks.Clear();
			_imported = false;
		}
	}
}

namespace JohnDeere.EIC.ModelsImpl.LogData
{
	/// <summary>Paths arrive with backslashes; on a '/' system they are turned into '/'.</summary>
	internal static class CardPath
	{
		internal static string Local(string path)
		{
			if (path == null)
				return "";
			if (Path.DirectorySeparatorChar == '/')
				path = path.Replace('\\', '/');
			return path;
		}
	}

	/// <summary>Reading helpers: elements are matched by local name, whatever their namespace.</summary>
	internal static class LogXml
	{
		internal static IEnumerable<XElement> Children(XElement e, string localName)
		{
			if (e == null)
				return Enumerable.Empty<XElement>();
			return e.Elements().Where(c => c.Name.LocalName == localName);
		}

		internal static XElement Child(XElement e, string localName)
		{
			return Children(e, localName).FirstOrDefault();
		}

		internal static string Attr(XElement e, string name)
		{
			if (e == null)
				return null;
			XAttribute a = e.Attribute(name);
			return a == null ? null : a.Value;
		}

		internal static string Text(XElement e, string name)
		{
			return Attr(e, name) ?? "";
		}

		internal static double Number(XElement e, string name, double absent)
		{
			string s = Attr(e, name);
			return s == null ? absent : Number(s, e, name);
		}

		internal static double Number(string s, XElement e, string name)
		{
			double d;
			if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				throw new InvalidDataException(string.Format("<{0}> {1}=\"{2}\" is not a number", e.Name.LocalName, name, s));
			return d;
		}

		/// <summary>The attribute as a VariableNumber in the unit named by unitAttr; null when absent.</summary>
		internal static VariableNumber Variable(XElement e, string name, string unitAttr)
		{
			string s = Attr(e, name);
			if (s == null)
				return null;
			return new VariableNumber(Number(s, e, name), Text(e, unitAttr));
		}

		internal static int Integer(XElement e, string name)
		{
			string s = Attr(e, name);
			int i;
			if (s == null || !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
				throw new InvalidDataException(string.Format("<{0}> needs an integer {1}", e.Name.LocalName, name));
			return i;
		}

		internal static Guid Erid(XElement e, string name)
		{
			string s = Attr(e, name);
			if (s == null)
				return Guid.Empty;
			Guid g;
			if (!Guid.TryParse(s, out g))
				throw new InvalidDataException(string.Format("<{0}> {1}=\"{2}\" is not a GUID", e.Name.LocalName, name, s));
			return g;
		}

		/// <summary>ISO 8601 time, taken as UTC when it names no zone.</summary>
		internal static DateTime Time(string s)
		{
			return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}

		internal static List<int> Ids(XElement e, string name)
		{
			List<int> ids = new List<int>();
			string s = Attr(e, name);
			if (s == null)
				return ids;
			foreach (string part in s.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int i;
				if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
					throw new InvalidDataException(string.Format("<{0}> {1}: \"{2}\" is not an id", e.Name.LocalName, name, part));
				ids.Add(i);
			}
			return ids;
		}

		internal static T Enum<T>(XElement e, string name, T absent) where T : struct
		{
			string s = Attr(e, name);
			if (s == null)
				return absent;
			T value;
			if (!System.Enum.TryParse(s.Trim(), true, out value))
				throw new InvalidDataException(string.Format("<{0}> {1}=\"{2}\" is not a {3}", e.Name.LocalName, name, s, typeof(T).Name));
			return value;
		}
	}

	/// <summary>Reads the .fdl into log blocks and the .fdd into points per task region.</summary>
	internal static class LogReader
	{
		internal static List<ILogBlock> ReadBlocks(string fdlPath)
		{
			XElement root = XDocument.Load(fdlPath).Root;
			List<ILogBlock> blocks = new List<ILogBlock>();
			foreach (XElement block in root.DescendantsAndSelf().Where(e => e.Name.LocalName == "RCDLogBlock"))
			{
				XElement config = LogXml.Child(block, "ConfigBlock");
				if (config == null)
					throw new InvalidDataException(fdlPath + ": an RCDLogBlock has no ConfigBlock");
				blocks.Add(new LogBlock(new ConfigBlock(config)));
			}
			return blocks;
		}

		internal static Dictionary<Guid, List<PointRecord>> ReadRecords(string fddPath)
		{
			Dictionary<Guid, List<PointRecord>> records = new Dictionary<Guid, List<PointRecord>>();
			XElement root = XDocument.Load(fddPath).Root;
			foreach (XElement region in root.DescendantsAndSelf().Where(e => e.Name.LocalName == "Region"))
			{
				Guid id = LogXml.Erid(region, "erid");
				List<PointRecord> points;
				if (!records.TryGetValue(id, out points))
				{
					points = new List<PointRecord>();
					records.Add(id, points);
				}
				foreach (XElement point in LogXml.Children(region, "Point"))
					points.Add(new PointRecord(point));
			}
			return records;
		}
	}

	/// <summary>One logged point as in the .fdd.</summary>
	internal class PointRecord
	{
		internal PointRecord(XElement e)
		{
			string time = LogXml.Attr(e, "time");
			if (time == null)
				throw new InvalidDataException("<Point> needs a time");
			Time = LogXml.Time(time);
			X = LogXml.Number(e, "x", double.NaN);
			Y = LogXml.Number(e, "y", double.NaN);
			if (double.IsNaN(X) || double.IsNaN(Y))
				throw new InvalidDataException("<Point> needs x and y");
			Heading = Optional(e, "heading");
			Distance = Optional(e, "distance");
			Elevation = Optional(e, "elevation");
			Recording = new HashSet<int>(LogXml.Ids(e, "recording"));
			Values = new Dictionary<string, string>();
			foreach (XElement v in LogXml.Children(e, "Value"))
			{
				string column = LogXml.Attr(v, "column");
				string value = LogXml.Attr(v, "value");
				if (column == null || value == null)
					throw new InvalidDataException("<Value> needs column and value");
				Values[column] = value;
			}
		}

		private static double? Optional(XElement e, string name)
		{
			string s = LogXml.Attr(e, name);
			return s == null ? (double?)null : LogXml.Number(s, e, name);
		}

		internal DateTime Time { get; private set; }
		internal double X { get; private set; }
		internal double Y { get; private set; }
		internal double? Heading { get; private set; }
		internal double? Distance { get; private set; }
		internal double? Elevation { get; private set; }
		internal HashSet<int> Recording { get; private set; }
		internal Dictionary<string, string> Values { get; private set; }
	}

	internal class LogBlock : ILogBlock
	{
		internal LogBlock(ConfigBlock config)
		{
			Config = config;
		}

		internal ConfigBlock Config { get; private set; }

		internal TaskRegion Region
		{
			get { return Config.Region; }
		}

		public IConfigBlock ConfigBlock
		{
			get { return Config; }
		}
	}

	internal class ConfigBlock : IConfigBlock
	{
		private readonly List<IEquipmentConfiguration> _configurations = new List<IEquipmentConfiguration>();

		internal ConfigBlock(XElement e)
		{
			SetupData = new SetupData(LogXml.Child(e, "Setup"));
			Dictionary<int, Section> sections = new Dictionary<int, Section>();
			foreach (XElement c in LogXml.Children(e, "EquipmentConfiguration"))
				_configurations.Add(new EquipmentConfiguration(c, sections));
			AllSections = sections;
			XElement region = LogXml.Child(e, "LogTaskRegion");
			if (region == null)
				throw new InvalidDataException("a ConfigBlock has no LogTaskRegion");
			Region = new TaskRegion(region, SetupData, sections);
		}

		internal SetupData SetupData { get; private set; }

		internal Dictionary<int, Section> AllSections { get; private set; }

		internal TaskRegion Region { get; private set; }

		public ISetup Setup
		{
			get { return SetupData; }
		}

		public IEnumerable<IEquipmentConfiguration> EquipmentConfigurations
		{
			get { return _configurations; }
		}

		public ILogTaskRegion TaskRegion
		{
			get { return Region; }
		}
	}

	/// <summary>The setup entities a log block names (rcdsetup:… elements of its Setup).</summary>
	internal class SetupData : ISetup
	{
		internal SetupData(XElement e)
		{
			Clients = LogXml.Children(e, "Client").Select(c => (IClient)new Client(c)).ToList();
			Dictionary<Guid, Farm> farms = new Dictionary<Guid, Farm>();
			List<IFarm> farmList = new List<IFarm>();
			foreach (XElement f in LogXml.Children(e, "Farm"))
			{
				Farm farm = new Farm(f);
				farms[farm.ID] = farm;
				farmList.Add(farm);
			}
			FarmList = farmList;
			Fields = LogXml.Children(e, "Field").Select(f => (IField)new Field(f, farms)).ToList();
			Machines = LogXml.Children(e, "Machine").Select(m => (IMachine)new Machine(m)).ToList();
			Operators = LogXml.Children(e, "Operator").Select(o => new Operator(o)).ToDictionary(o => o.ID);
			Crops = LogXml.Children(e, "Crop").Select(c => new Crop(c)).ToDictionary(c => c.ID);
			Varieties = LogXml.Children(e, "CropVariety").Select(v => new CropVariety(v)).ToDictionary(v => v.ID);
			Products = new Dictionary<Guid, IProduct>();
			foreach (XElement p in LogXml.Children(e, "Chemical"))
				AddProduct(new Chemical(p));
			foreach (XElement p in LogXml.Children(e, "Fertilizer"))
				AddProduct(new Fertilizer(p));
			foreach (XElement p in LogXml.Children(e, "Product"))
				AddProduct(new Product(p));
		}

		private void AddProduct(IProduct product)
		{
			if (Products.ContainsKey(product.ID))
				throw new InvalidDataException("two products with erid " + product.ID.ToString("B"));
			Products.Add(product.ID, product);
		}

		public IList<IClient> Clients { get; private set; }

		internal List<IFarm> FarmList { get; private set; }

		public IEnumerable<IFarm> Farms
		{
			get { return FarmList; }
		}

		public IList<IField> Fields { get; private set; }

		public IList<IMachine> Machines { get; private set; }

		/// <summary>A log's setup names no implements: always empty.</summary>
		public IList<IImplement> Implements
		{
			get { return new List<IImplement>(); }
		}

		internal Dictionary<Guid, Operator> Operators { get; private set; }

		internal Dictionary<Guid, Crop> Crops { get; private set; }

		internal Dictionary<Guid, CropVariety> Varieties { get; private set; }

		internal Dictionary<Guid, IProduct> Products { get; private set; }

		/// <summary>The entity the attribute refers to; null without the attribute, an error when unknown.</summary>
		internal static T Find<T>(XElement e, string refAttr, Dictionary<Guid, T> entities) where T : class
		{
			if (LogXml.Attr(e, refAttr) == null)
				return null;
			Guid id = LogXml.Erid(e, refAttr);
			T found;
			if (!entities.TryGetValue(id, out found))
				throw new InvalidDataException(string.Format("<{0}> {1}: no setup entity with erid {2}", e.Name.LocalName, refAttr, id.ToString("B")));
			return found;
		}
	}

	internal class NamedEntity
	{
		internal NamedEntity(XElement e)
		{
			ID = LogXml.Erid(e, "erid");
			Name = LogXml.Text(e, "name");
		}

		public Guid ID { get; private set; }

		public string Name { get; private set; }

		public override string ToString()
		{
			return Name;
		}
	}

	internal class Client : NamedEntity, IClient
	{
		internal Client(XElement e) : base(e)
		{
		}
	}

	internal class Farm : NamedEntity, IFarm
	{
		internal Farm(XElement e) : base(e)
		{
		}
	}

	internal class Field : NamedEntity, IField
	{
		internal Field(XElement e, Dictionary<Guid, Farm> farms) : base(e)
		{
			Farm = SetupData.Find(e, "farmRef", farms);
		}

		public IFarm Farm { get; private set; }
	}

	internal class Machine : NamedEntity, IMachine
	{
		internal Machine(XElement e) : base(e)
		{
			SerialNumber = LogXml.Text(e, "serialNumber");
		}

		public string SerialNumber { get; private set; }
	}

	internal class Operator : NamedEntity, IOperator
	{
		internal Operator(XElement e) : base(e)
		{
			LicenseNumber = LogXml.Text(e, "licenseNumber");
		}

		public string LicenseNumber { get; private set; }
	}

	internal class Crop : NamedEntity, ICrop
	{
		internal Crop(XElement e) : base(e)
		{
			Weight = LogXml.Variable(e, "weight", "weightUnit");
			StandardPayableMoisture = LogXml.Variable(e, "payableMoisture", "payableMoistureUnit");
		}

		public VariableNumber Weight { get; private set; }

		public VariableNumber StandardPayableMoisture { get; private set; }
	}

	internal class CropVariety : NamedEntity, ICropVariety
	{
		internal CropVariety(XElement e) : base(e)
		{
			CropRef = LogXml.Attr(e, "cropRef") == null ? (Guid?)null : LogXml.Erid(e, "cropRef");
		}

		internal Guid? CropRef { get; private set; }
	}

	internal class Product : NamedEntity, IProduct
	{
		internal Product(XElement e) : base(e)
		{
		}
	}

	internal class ChemicalType : IChemicalType
	{
		internal ChemicalType(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	internal class Chemical : NamedEntity, IChemical
	{
		internal Chemical(XElement e) : base(e)
		{
			string type = LogXml.Attr(e, "chemicalType");
			ChemicalType = type == null ? null : new ChemicalType(type);
			MaterialClassification = LogXml.Enum(e, "materialClass", MaterialClassification.None);
		}

		public IChemicalType ChemicalType { get; private set; }

		public MaterialClassification MaterialClassification { get; private set; }
	}

	internal class Fertilizer : NamedEntity, IFertilizer
	{
		internal Fertilizer(XElement e) : base(e)
		{
			MaterialClassification = LogXml.Enum(e, "materialClass", MaterialClassification.None);
		}

		public MaterialClassification MaterialClassification { get; private set; }
	}

	internal class EquipmentConfiguration : IEquipmentConfiguration
	{
		private readonly List<ISection> _sections = new List<ISection>();

		internal EquipmentConfiguration(XElement e, Dictionary<int, Section> blockSections)
		{
			XElement nav = LogXml.Child(e, "NavigationReference");
			if (nav != null)
				ActiveNavigationReference = new NavigationReference(LogXml.Variable(nav, "inlineOffset", "unit"));
			foreach (XElement s in LogXml.Children(e, "Section"))
			{
				Section section = new Section(s);
				if (blockSections.ContainsKey(section.ID))
					throw new InvalidDataException("two sections with id " + section.ID + " in one ConfigBlock");
				blockSections.Add(section.ID, section);
				_sections.Add(section);
			}
		}

		public INavigationReference ActiveNavigationReference { get; private set; }

		public IEnumerable<ISection> Sections
		{
			get { return _sections; }
		}
	}

	internal class NavigationReference : INavigationReference
	{
		internal NavigationReference(VariableNumber inlineOffset)
		{
			InlineOffset = inlineOffset;
		}

		public VariableNumber InlineOffset { get; private set; }
	}

	internal class Section : ISection
	{
		internal Section(XElement e)
		{
			ID = LogXml.Integer(e, "id");
			Width = LogXml.Variable(e, "width", "unit");
			LateralOffset = LogXml.Variable(e, "lateralOffset", "unit");
			Referring = new List<IMeter>();
		}

		/// <summary>The layer whose current point gives the recording state.</summary>
		internal SpatialLayer Layer { get; set; }

		internal List<IMeter> Referring { get; private set; }

		public int ID { get; private set; }

		public RecordingState RecordingState
		{
			get { return Layer == null ? RecordingState.Off : Layer.SectionState(ID); }
		}

		public VariableNumber Width { get; private set; }

		public VariableNumber LateralOffset { get; private set; }

		public IList<IMeter> ReferringMeters
		{
			get { return Referring.AsReadOnly(); }
		}
	}

	internal class TaskRegion : ILogTaskRegion
	{
		private readonly List<ILogOperation> _operations = new List<ILogOperation>();

		private readonly List<ITaskMeasurement> _measurements = new List<ITaskMeasurement>();

		internal TaskRegion(XElement e, SetupData setup, Dictionary<int, Section> sections)
		{
			ID = LogXml.Erid(e, "erid");
			string stamp = LogXml.Attr(e, "timeStamp");
			UtcTimeStamp = stamp == null ? DateTime.MinValue : LogXml.Time(stamp);
			string year = LogXml.Attr(e, "cropYear");
			CropSeason = year == null ? UtcTimeStamp.Year : (int)LogXml.Number(year, e, "cropYear");
			LogInterval = LogXml.Variable(e, "logInterval", "logIntervalUnit");
			Comment = LogXml.Text(e, "comment");
			GrowthStage = LogXml.Text(e, "growthStage");
			Operator = SetupData.Find(e, "operatorRef", setup.Operators);
			Layer = new SpatialLayer(LogXml.Child(e, "SpatialLayer"));
			foreach (Section section in sections.Values)
				section.Layer = Layer;
			foreach (XElement o in LogXml.Children(e, "LogOperation"))
				_operations.Add(new LogOperation(o, setup, sections, Layer));
			foreach (XElement t in LogXml.Children(e, "TaskMeasurement"))
			{
				XElement meter = LogXml.Child(t, "Meter");
				if (meter == null)
					throw new InvalidDataException("a TaskMeasurement has no Meter");
				_measurements.Add(new TaskMeasurement(new Meter(meter, sections, Layer)));
			}
			foreach (LogOperation operation in _operations)
			{
				foreach (Meter meter in operation.MeterList)
				{
					foreach (Section section in meter.Sections)
						section.Referring.Add(meter);
				}
			}
		}

		internal SpatialLayer Layer { get; private set; }

		public Guid ID { get; private set; }

		/// <summary>cropYear, or the year of timeStamp without it.</summary>
		public int CropSeason { get; private set; }

		public DateTime UtcTimeStamp { get; private set; }

		public VariableNumber LogInterval { get; private set; }

		public string Comment { get; private set; }

		public string GrowthStage { get; private set; }

		public IOperator Operator { get; private set; }

		public IEnumerable<ILogOperation> LogOperations
		{
			get { return _operations; }
		}

		public IEnumerable<ITaskMeasurement> TaskMeasurements
		{
			get { return _measurements; }
		}

		public ILogTaskRegionSpatialShapeLayer SpatialLayer
		{
			get { return Layer; }
		}
	}

	internal class TaskMeasurement : ITaskMeasurement
	{
		internal TaskMeasurement(IMeter meter)
		{
			Meter = meter;
		}

		public IMeter Meter { get; private set; }
	}

	internal class LogOperation : ILogOperation
	{
		internal LogOperation(XElement e, SetupData setup, Dictionary<int, Section> sections, SpatialLayer layer)
		{
			ID = LogXml.Integer(e, "id");
			XElement opClass = LogXml.Child(e, "dtOperationClass");
			OperationClass = opClass == null ? "" : LogXml.Text(opClass, "value");
			Type = LogXml.Enum(e, "type", OperationType.None);
			ModuleID = LogXml.Text(e, "moduleId");
			CropVariety variety = SetupData.Find(e, "varietyRef", setup.Varieties);
			CropVariety = variety;
			Crop crop = SetupData.Find(e, "cropRef", setup.Crops);
			if (crop == null && variety != null && variety.CropRef.HasValue)
			{
				if (!setup.Crops.TryGetValue(variety.CropRef.Value, out crop))
					throw new InvalidDataException("<CropVariety> cropRef: no crop with erid " + variety.CropRef.Value.ToString("B"));
			}
			Crop = crop;
			Product = SetupData.Find(e, "productRef", setup.Products);
			XElement load = LogXml.Child(e, "Load");
			if (load != null)
				Load = new Load(load);
			XElement info = LogXml.Child(e, "ProductInfoUse");
			if (info != null)
				ProductInfoUse = new ProductInfoUse(Meter.SectionsOf(info, sections));
			XElement mix = LogXml.Child(e, "ProductMix");
			if (mix != null)
				ProductMixUse = new ProductMixUse(mix, setup);
			MeterList = LogXml.Children(e, "Meter").Select(m => new Meter(m, sections, layer)).ToList();
		}

		internal List<Meter> MeterList { get; private set; }

		public int ID { get; private set; }

		public string OperationClass { get; private set; }

		public OperationType Type { get; private set; }

		public ICrop Crop { get; private set; }

		public ICropVariety CropVariety { get; private set; }

		public IProduct Product { get; private set; }

		public IProductMixUse ProductMixUse { get; private set; }

		public IProductInfoUse ProductInfoUse { get; private set; }

		public ILoad Load { get; private set; }

		public string ModuleID { get; private set; }

		public IEnumerable<IMeter> Meters
		{
			get { return MeterList.Cast<IMeter>(); }
		}
	}

	internal class Load : ILoad
	{
		internal Load(XElement e)
		{
			Number = LogXml.Text(e, "number");
			Name = LogXml.Text(e, "name");
			string destination = LogXml.Attr(e, "destination");
			if (destination != null)
				LoadDestination = new LoadDestination(destination);
		}

		public string Number { get; private set; }

		public string Name { get; private set; }

		public ILoadDestination LoadDestination { get; private set; }
	}

	internal class LoadDestination : ILoadDestination
	{
		internal LoadDestination(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	internal class ProductInfoUse : IProductInfoUse
	{
		internal ProductInfoUse(List<ISection> sections)
		{
			Sections = sections.AsReadOnly();
		}

		public IList<ISection> Sections { get; private set; }
	}

	internal class ProductMixUse : IProductMixUse
	{
		internal ProductMixUse(XElement e, SetupData setup)
		{
			SolutionRate = LogXml.Variable(e, "rate", "unit");
			IProduct carrier = SetupData.Find(e, "carrierRef", setup.Products);
			if (carrier != null)
				MixCarrier = new MixCarrier(carrier);
			List<IProductMixComponent> components = new List<IProductMixComponent>();
			foreach (XElement c in LogXml.Children(e, "Component"))
			{
				IProduct product = SetupData.Find(c, "productRef", setup.Products);
				if (product == null)
					throw new InvalidDataException("a mix Component needs a productRef");
				components.Add(new ProductMixComponent(product, LogXml.Variable(c, "rate", "unit")));
			}
			Components = components;
		}

		public VariableNumber SolutionRate { get; private set; }

		public IMixCarrier MixCarrier { get; private set; }

		public IEnumerable<IProductMixComponent> Components { get; private set; }
	}

	internal class MixCarrier : IMixCarrier
	{
		internal MixCarrier(IProduct product)
		{
			Product = product;
		}

		public IProduct Product { get; private set; }
	}

	internal class ProductMixComponent : IProductMixComponent
	{
		internal ProductMixComponent(IProduct product, VariableNumber rate)
		{
			Product = product;
			SolutionRate = rate;
		}

		public IProduct Product { get; private set; }

		public VariableNumber SolutionRate { get; private set; }
	}

	internal class Meter : IMeter
	{
		internal Meter(XElement e, Dictionary<int, Section> sections, SpatialLayer layer)
		{
			ID = LogXml.Integer(e, "id");
			MeasuredElement = Element.Read(LogXml.Child(e, "MeasuredElement"), layer);
			MeteredElement = Element.Read(LogXml.Child(e, "MeteredElement"), layer);
			TargetElement = Element.Read(LogXml.Child(e, "TargetElement"), layer);
			Sections = SectionsOf(e, sections).AsReadOnly();
			string hasRates = LogXml.Attr(e, "hasRates");
			if (hasRates != null)
				HasRates = XmlConvertBool(hasRates, e);
			else
				HasRates = new[] { (Element)MeasuredElement, (Element)MeteredElement, (Element)TargetElement }.Any(x => x != null && x.Column != null);
		}

		private static bool XmlConvertBool(string s, XElement e)
		{
			try
			{
				return System.Xml.XmlConvert.ToBoolean(s.Trim());
			}
			catch (FormatException)
			{
				throw new InvalidDataException("<" + e.Name.LocalName + "> hasRates=\"" + s + "\" is not true or false");
			}
		}

		/// <summary>The block's sections named by the element's sections attribute, in that order.</summary>
		internal static List<ISection> SectionsOf(XElement e, Dictionary<int, Section> sections)
		{
			List<ISection> found = new List<ISection>();
			foreach (int id in LogXml.Ids(e, "sections"))
			{
				Section section;
				if (!sections.TryGetValue(id, out section))
					throw new InvalidDataException(string.Format("<{0}> names section {1}, which no EquipmentConfiguration declares", e.Name.LocalName, id));
				found.Add(section);
			}
			return found;
		}

		public int ID { get; private set; }

		public bool HasRates { get; private set; }

		public IMeasuredElement MeasuredElement { get; private set; }

		public IMeasuredElement MeteredElement { get; private set; }

		public IMeasuredElement TargetElement { get; private set; }

		public IList<ISection> Sections { get; private set; }
	}

	internal class Representation : IRepresentation
	{
		internal Representation(string domainId, string name)
		{
			DomainID = domainId;
			Name = name;
		}

		public string DomainID { get; private set; }

		public string Name { get; private set; }
	}

	/// <summary>
	/// A measured, metered or target element of a meter. A representation starting with "dt"
	/// holds defined types (names such as "dtiSunny"), any other holds numbers in the element's
	/// unit. Its value at the layer's current point comes from its column in the .fdd, or is the
	/// fixed value the .fdl gives.
	/// </summary>
	internal class Element : IMeasuredElement
	{
		private readonly VariableRepresentationColumn _column;

		private readonly string _fixedValue;

		private readonly SpatialLayer _layer;

		private readonly ValueDelay _delay;

		internal static Element Read(XElement e, SpatialLayer layer)
		{
			return e == null ? null : new Element(e, layer);
		}

		private Element(XElement e, SpatialLayer layer)
		{
			string representation = LogXml.Attr(e, "representation");
			if (representation == null)
				throw new InvalidDataException("<" + e.Name.LocalName + "> needs a representation");
			Representation = new Representation(representation, LogXml.Text(e, "name"));
			IsDefinedType = representation.StartsWith("dt", StringComparison.Ordinal);
			Unit = LogXml.Text(e, "unit");
			Column = LogXml.Attr(e, "column");
			_fixedValue = LogXml.Attr(e, "value");
			_layer = layer;
			Calibration = LogXml.Number(e, "calibration", 0.0);
			Turnout = LogXml.Variable(e, "turnout", "turnoutUnit");
			if (representation.StartsWith("vrYield", StringComparison.Ordinal))
				_delay = ValueDelay.Yield;
			else if (representation.StartsWith("vrHarvestMoisture", StringComparison.Ordinal))
				_delay = ValueDelay.Moisture;
			else
				_delay = ValueDelay.None;
			if (!IsDefinedType && _fixedValue != null)
				LogXml.Number(_fixedValue, e, "value");
			object spatialValue;
			if (IsDefinedType)
				spatialValue = new SpatialDefinedType(() => CurrentText());
			else
				spatialValue = new SpatialNumber(() => CurrentNumber());
			_column = new VariableRepresentationColumn(representation, Unit, () => spatialValue);
		}

		internal bool IsDefinedType { get; private set; }

		internal string Unit { get; private set; }

		/// <summary>The .fdd column name, or null.</summary>
		internal string Column { get; private set; }

		private string CurrentText()
		{
			if (Column != null)
				return _layer.CurrentValue(Column, _delay);
			return _fixedValue;
		}

		private VariableNumber CurrentNumber()
		{
			string text = CurrentText();
			if (text == null)
				return null;
			double value;
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				throw new InvalidDataException(string.Format("column {0}: \"{1}\" is not a number", Column, text));
			return new VariableNumber(value, Unit);
		}

		public IRepresentation Representation { get; private set; }

		public VariableRepresentationColumn VRColumn
		{
			get { return IsDefinedType ? null : _column; }
		}

		public VariableRepresentationColumn DTColumn
		{
			get { return IsDefinedType ? _column : null; }
		}

		public VariableRepresentationColumn VRSpatialColumn
		{
			get { return _column; }
		}

		public VariableRepresentationColumn DTSpatialColumn
		{
			get { return _column; }
		}

		public double Calibration { get; private set; }

		public VariableNumber Turnout { get; private set; }
	}

	internal enum ValueDelay
	{
		None,
		Yield,
		Moisture,
	}

	internal class SpatialNumber : ISpatialValueRepresentationNumber
	{
		private readonly Func<VariableNumber> _value;

		internal SpatialNumber(Func<VariableNumber> value)
		{
			_value = value;
		}

		public VariableNumber Value
		{
			get { return _value(); }
		}

		public override string ToString()
		{
			VariableNumber v = Value;
			return v == null ? "" : v.ToString();
		}
	}

	internal class SpatialUomNumber : ISpatialValueUomNumber
	{
		private readonly Func<double?> _value;

		internal SpatialUomNumber(string unit, Func<double?> value)
		{
			SourceUnitOfMeasure = new JohnDeere.UnitSystem.UnitOfMeasure(unit);
			_value = value;
		}

		public VariableNumber Number
		{
			get
			{
				double? v = _value();
				return v.HasValue ? new VariableNumber(v.Value, SourceUnitOfMeasure.DomainID) : null;
			}
		}

		public VariableNumber Value
		{
			get { return Number; }
		}

		public JohnDeere.UnitSystem.UnitOfMeasure SourceUnitOfMeasure { get; private set; }

		public override string ToString()
		{
			VariableNumber v = Number;
			return v == null ? "" : v.ToString();
		}
	}

	internal class SpatialDefinedType : ISpatialValueDefinedType
	{
		private readonly Func<string> _value;

		internal SpatialDefinedType(Func<string> value)
		{
			_value = value;
		}

		public object Value
		{
			get { return _value(); }
		}

		public override string ToString()
		{
			return _value() ?? "";
		}
	}

	/// <summary>A logged point as a shape: one part holding the one point.</summary>
	internal class PointShape : IPointShape, IPart
	{
		private int _part = -1;

		private int _point = -1;

		internal PointShape(double x, double y)
		{
			X = new VariableNumber(x, "arcdeg");
			Y = new VariableNumber(y, "arcdeg");
		}

		public VariableNumber X { get; private set; }

		public VariableNumber Y { get; private set; }

		public void ResetPartCursor()
		{
			_part = -1;
		}

		public bool MoveToNextPart()
		{
			if (_part < 1)
				_part++;
			return _part == 0;
		}

		public IPart CurrentPart
		{
			get { return _part == 0 ? this : null; }
		}

		public void ResetPointCursor()
		{
			_point = -1;
		}

		public bool MoveToNextPoint()
		{
			if (_point < 1)
				_point++;
			return _point == 0;
		}

		public IPoint CurrentPoint
		{
			get { return _point == 0 ? this : null; }
		}
	}

	/// <summary>
	/// A task region's logged points with a cursor. Load applies the dynamics: a yield (moisture)
	/// delay of n seconds gives each point the yield (moisture) value of the first point logged
	/// n or more seconds after it (none near the end of the log); with the status transition
	/// filter on, a section's change of recording state takes effect only once the new state has
	/// lasted the on (off) transition delay, so the old state holds that long.
	/// </summary>
	internal class SpatialLayer : ILogTaskRegionSpatialShapeLayer
	{
		private List<PointRecord> _points = new List<PointRecord>();

		private int[] _yieldSource = new int[0];

		private int[] _moistureSource = new int[0];

		private Dictionary<int, RecordingState[]> _states = new Dictionary<int, RecordingState[]>();

		private int _cursor = -1;

		private PointShape _shape;

		internal SpatialLayer(XElement e)
		{
			Heading = new SpatialUomNumber(LogXml.Text(e, "headingUnit"), () => Current == null ? null : Current.Heading);
			DeltaDistance = new SpatialUomNumber(LogXml.Text(e, "distanceUnit"), () => Current == null ? null : Current.Distance);
			Elevation = new SpatialUomNumber(LogXml.Text(e, "elevationUnit"), () => Current == null ? null : Current.Elevation);
		}

		private PointRecord Current
		{
			get { return _cursor >= 0 && _cursor < _points.Count ? _points[_cursor] : null; }
		}

		internal void Load(List<PointRecord> points, Dictionary<int, Section> sections, EquipmentDynamicsInfo info)
		{
			_points = points;
			_yieldSource = Delayed(info.OverrideYieldDelay);
			_moistureSource = Delayed(info.OverrideMoistureDelay);
			_states = new Dictionary<int, RecordingState[]>();
			foreach (int id in sections.Keys)
			{
				RecordingState[] states = new RecordingState[points.Count];
				RecordingState reported = RecordingState.Off;
				DateTime? changing = null;
				for (int i = 0; i < points.Count; i++)
				{
					RecordingState logged = points[i].Recording.Contains(id) ? RecordingState.On : RecordingState.Off;
					if (i == 0 || !info.UseStatusTransitionFilter)
						reported = logged;
					else if (logged == reported)
						changing = null;
					else
					{
						if (!changing.HasValue)
							changing = points[i].Time;
						int delay = logged == RecordingState.On ? info.StatusOnTransitionDelay : info.StatusOffTransitionDelay;
						if ((points[i].Time - changing.Value).TotalMilliseconds >= delay)
						{
							reported = logged;
							changing = null;
						}
					}
					states[i] = reported;
				}
				_states.Add(id, states);
			}
			ResetShapeCursor();
		}

		/// <summary>For each point, the index of the first point logged delay seconds or more later (-1: none).</summary>
		private int[] Delayed(double delaySeconds)
		{
			int[] source = new int[_points.Count];
			for (int i = 0; i < _points.Count; i++)
			{
				if (delaySeconds <= 0)
				{
					source[i] = i;
					continue;
				}
				DateTime due = _points[i].Time.AddSeconds(delaySeconds);
				source[i] = -1;
				for (int j = i; j < _points.Count; j++)
				{
					if (_points[j].Time >= due)
					{
						source[i] = j;
						break;
					}
				}
			}
			return source;
		}

		/// <summary>The column's text at the current point, after the delay; null when none.</summary>
		internal string CurrentValue(string column, ValueDelay delay)
		{
			if (Current == null)
				return null;
			int index = _cursor;
			if (delay == ValueDelay.Yield)
				index = _yieldSource[_cursor];
			else if (delay == ValueDelay.Moisture)
				index = _moistureSource[_cursor];
			if (index < 0)
				return null;
			string value;
			return _points[index].Values.TryGetValue(column, out value) ? value : null;
		}

		internal RecordingState SectionState(int id)
		{
			RecordingState[] states;
			if (Current == null || !_states.TryGetValue(id, out states))
				return RecordingState.Off;
			return states[_cursor];
		}

		public long ShapeCount
		{
			get { return _points.Count; }
		}

		public void ResetShapeCursor()
		{
			_cursor = -1;
			_shape = null;
		}

		public bool MoveToNextShape()
		{
			if (_cursor < _points.Count)
				_cursor++;
			PointRecord current = Current;
			_shape = current == null ? null : new PointShape(current.X, current.Y);
			return current != null;
		}

		public IShape CurrentShape
		{
			get { return _shape; }
		}

		public DateTime Time
		{
			get
			{
				if (Current == null)
					throw new InvalidOperationException("the spatial layer has no current point");
				return Current.Time;
			}
		}

		public ISpatialValueUomNumber Heading { get; private set; }

		public ISpatialValueUomNumber DeltaDistance { get; private set; }

		public ISpatialValueUomNumber Elevation { get; private set; }
	}
}
