// Stand-in for the card SDK's model surface (JohnDeere.EIC.Models…, JohnDeere.EIC.SpatialTools…,
// JohnDeere.RepresentationSystem…, JohnDeere.UnitSystem…): the interfaces, enums and value classes
// the plug-in's readers call, log side. Called members only, written from the callers in src/.
// The classes that fill them from a card's files are in JohnDeere.Log.cs; the card layout is in
// the README.
using System;
using System.Collections.Generic;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;

namespace JohnDeere.EIC.Models
{
	/// <summary>Something read from the card on demand.</summary>
	public interface IImport
	{
		void Import();
	}
}

namespace JohnDeere.EIC.Models.RCD
{
	/// <summary>One stream of the card: a log, the setup, or one field's spatial data.</summary>
	public interface IRcdStream : IImport
	{
		string Name { get; }
		TargetStreamType Type { get; }
		/// <summary>Drops what Import read.</summary>
		void Release();
	}

	/// <summary>An entity of the card with an id and a name.</summary>
	public interface INamedEntity<T>
	{
		T ID { get; }
		string Name { get; }
	}
}

namespace JohnDeere.EIC.Models.RCD.Enums
{
	/// <summary>
	/// Kind of a card stream. Every log stream is a Log, whatever it logged: each reader classifies
	/// the log itself.
	/// </summary>
	public enum TargetStreamType
	{
		Log = 1,
		Setup = 2,
		Spatial = 3,
	}

	/// <summary>
	/// A section's recording state at the current point.
	/// </summary>
	public enum RecordingState
	{
		Off = 0,
		On = 1,
	}

	/// <summary>
	/// A product's material: Liquid is liquid by volume, LiqWeight liquid by weight.
	/// </summary>
	public enum MaterialClassification
	{
		None = 0,
		Dry = 1,
		Liquid = 2,
		LiqWeight = 3,
		Gaseous = 4,
	}
}

namespace JohnDeere.EIC.Models.RCD.Log
{
	/// <summary>
	/// Type of a logged operation. Forage_Harvest_OpType is 2097154 (src/RCDForageFile.cs
	/// compares the number); the other harvest types are its neighbours. None: the card names no
	/// type.
	/// </summary>
	public enum OperationType
	{
		None = 0,
		GrainHarvest_OpType = 2097153,
		Forage_Harvest_OpType = 2097154,
		Cotton_OpType = 2097155,
	}

	/// <summary>
	/// Settings for turning the logged records into spatial layers. Delays: the transition delays
	/// in milliseconds, the yield and moisture delays in seconds.
	/// </summary>
	public class EquipmentDynamicsInfo
	{
		/// <param name="useStatusTransitionFilter">Whether the status transition delays apply.</param>
		/// <param name="flag2">Kept as given; the plug-in always passes false and the stand-in
		/// does nothing with it.</param>
		public EquipmentDynamicsInfo(bool useStatusTransitionFilter, bool flag2)
		{
			UseStatusTransitionFilter = useStatusTransitionFilter;
			Flag2 = flag2;
		}

		public bool UseStatusTransitionFilter { get; private set; }

		public bool Flag2 { get; private set; }

		/// <summary>Milliseconds a section's Off state holds after it turns on.</summary>
		public int StatusOnTransitionDelay { get; set; }

		/// <summary>Milliseconds a section's On state holds after it turns off.</summary>
		public int StatusOffTransitionDelay { get; set; }

		/// <summary>Seconds: each point takes the yield value logged this much later.</summary>
		public double OverrideYieldDelay { get; set; }

		/// <summary>Seconds: each point takes the moisture value logged this much later.</summary>
		public double OverrideMoistureDelay { get; set; }
	}

	public interface ILogStream : JohnDeere.EIC.Models.RCD.IRcdStream
	{
		DateTime CreatedDateTime { get; }
		/// <summary>The log's blocks: empty until Import or ProcessSpatialLayers has run.</summary>
		IList<ILogBlock> LogBlocks { get; }
		void ProcessSpatialLayers();
		void ProcessSpatialLayers(EquipmentDynamicsInfo info);
	}

	public interface ILogBlock
	{
		IConfigBlock ConfigBlock { get; }
	}

	public interface IConfigBlock
	{
		ISetup Setup { get; }
		IEnumerable<IEquipmentConfiguration> EquipmentConfigurations { get; }
		ILogTaskRegion TaskRegion { get; }
	}

	public interface IEquipmentConfiguration
	{
		/// <summary>Null when the configuration names no navigation reference.</summary>
		INavigationReference ActiveNavigationReference { get; }
		IEnumerable<ISection> Sections { get; }
	}

	public interface INavigationReference
	{
		VariableNumber InlineOffset { get; }
	}

	public interface ISection
	{
		int ID { get; }
		/// <summary>The state at the layer's current point.</summary>
		RecordingState RecordingState { get; }
		VariableNumber Width { get; }
		VariableNumber LateralOffset { get; }
		/// <summary>The meters, of any operation of the block, that list this section.</summary>
		IList<IMeter> ReferringMeters { get; }
	}

	public interface ILogTaskRegion
	{
		Guid ID { get; }
		int CropSeason { get; }
		DateTime UtcTimeStamp { get; }
		/// <summary>Milliseconds between logged points.</summary>
		VariableNumber LogInterval { get; }
		string Comment { get; }
		string GrowthStage { get; }
		IOperator Operator { get; }
		IEnumerable<ILogOperation> LogOperations { get; }
		IEnumerable<ITaskMeasurement> TaskMeasurements { get; }
		ILogTaskRegionSpatialShapeLayer SpatialLayer { get; }
	}

	public interface IOperator
	{
		Guid ID { get; }
		string Name { get; }
		string LicenseNumber { get; }
	}

	public interface ITaskMeasurement
	{
		IMeter Meter { get; }
	}

	/// <summary>
	/// The logged points of a task region. The cursor members move over the points; Time,
	/// Heading, DeltaDistance, Elevation, every element's spatial column and every section's
	/// recording state give the values at the current point.
	/// </summary>
	public interface ILogTaskRegionSpatialShapeLayer : IShapeIterator
	{
		long ShapeCount { get; }
		DateTime Time { get; }
		ISpatialValueUomNumber Heading { get; }
		ISpatialValueUomNumber DeltaDistance { get; }
		ISpatialValueUomNumber Elevation { get; }
	}

	public interface ILogOperation
	{
		int ID { get; }
		/// <summary>The operation class name, e.g. "dtiHarvest", "dtiSeeding".</summary>
		string OperationClass { get; }
		OperationType Type { get; }
		ICrop Crop { get; }
		ICropVariety CropVariety { get; }
		IProduct Product { get; }
		IProductMixUse ProductMixUse { get; }
		IProductInfoUse ProductInfoUse { get; }
		ILoad Load { get; }
		string ModuleID { get; }
		IEnumerable<IMeter> Meters { get; }
	}

	public interface ILoad
	{
		string Number { get; }
		string Name { get; }
		ILoadDestination LoadDestination { get; }
	}

	public interface ILoadDestination
	{
		string Name { get; }
	}

	public interface IProductInfoUse
	{
		IList<ISection> Sections { get; }
	}

	public interface IProductMixUse
	{
		VariableNumber SolutionRate { get; }
		IMixCarrier MixCarrier { get; }
		IEnumerable<IProductMixComponent> Components { get; }
	}

	public interface IMixCarrier
	{
		IProduct Product { get; }
	}

	public interface IProductMixComponent
	{
		IProduct Product { get; }
		VariableNumber SolutionRate { get; }
	}

	public interface IMeter
	{
		int ID { get; }
		bool HasRates { get; }
		IMeasuredElement MeasuredElement { get; }
		IMeasuredElement MeteredElement { get; }
		IMeasuredElement TargetElement { get; }
		IList<ISection> Sections { get; }
	}

	public interface IRepresentation
	{
		string DomainID { get; }
		string Name { get; }
	}

	public interface IEquipmentElement
	{
		IRepresentation Representation { get; }
		/// <summary>The element's column when it holds numbers, else null.</summary>
		VariableRepresentationColumn VRColumn { get; }
		/// <summary>The element's column when it holds defined types, else null.</summary>
		VariableRepresentationColumn DTColumn { get; }
		/// <summary>The element's column (either kind); its Value is the current point's.</summary>
		VariableRepresentationColumn VRSpatialColumn { get; }
		VariableRepresentationColumn DTSpatialColumn { get; }
	}

	public interface IMeasuredElement : IEquipmentElement
	{
		double Calibration { get; }
		/// <summary>Null when the card gives none.</summary>
		VariableNumber Turnout { get; }
	}
}

namespace JohnDeere.EIC.Models.RCD.Setup
{
	/// <summary>The setup a log block was recorded under. Partial: the setup side may add to it.</summary>
	public partial interface ISetup
	{
		IList<IClient> Clients { get; }
		IEnumerable<IFarm> Farms { get; }
		IList<IField> Fields { get; }
		IList<IMachine> Machines { get; }
	}

	public interface IClient : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>
	{
	}

	public interface IFarm : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>
	{
	}

	public interface IField : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>
	{
		IFarm Farm { get; }
	}

	public interface IMachine : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>
	{
		string SerialNumber { get; }
	}

	public interface ICrop : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>
	{
		/// <summary>Null when the card gives none.</summary>
		VariableNumber Weight { get; }
		/// <summary>Null when the card gives none.</summary>
		VariableNumber StandardPayableMoisture { get; }
	}

	public interface ICropVariety : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>
	{
	}

	public interface IProduct : JohnDeere.EIC.Models.RCD.INamedEntity<Guid>
	{
	}

	public interface IChemicalType
	{
		string Name { get; }
	}

	public interface IChemical : IProduct
	{
		IChemicalType ChemicalType { get; }
		MaterialClassification MaterialClassification { get; }
	}

	public interface IFertilizer : IProduct
	{
		MaterialClassification MaterialClassification { get; }
	}
}

namespace JohnDeere.EIC.SpatialTools.Interfaces
{
	public interface IPoint
	{
		VariableNumber X { get; }
		VariableNumber Y { get; }
	}

	public interface IPart
	{
		void ResetPointCursor();
		bool MoveToNextPoint();
		IPoint CurrentPoint { get; }
	}

	public interface IShape
	{
		void ResetPartCursor();
		bool MoveToNextPart();
		IPart CurrentPart { get; }
	}

	/// <summary>A shape that is one point (one part holding that point).</summary>
	public interface IPointShape : IShape, IPoint
	{
	}

	public interface IShapeIterator
	{
		void ResetShapeCursor();
		bool MoveToNextShape();
		/// <summary>Null before the first MoveToNextShape and after the last.</summary>
		IShape CurrentShape { get; }
	}

	public interface ISpatialValueRepresentationNumber
	{
		/// <summary>Null when the current point has no value.</summary>
		VariableNumber Value { get; }
	}

	public interface ISpatialValueUomNumber
	{
		/// <summary>Null when the current point has no value; the same as Value.</summary>
		VariableNumber Number { get; }
		VariableNumber Value { get; }
		UnitOfMeasure SourceUnitOfMeasure { get; }
	}

	public interface ISpatialValueDefinedType
	{
		/// <summary>The defined-type name at the current point, null when it has none.</summary>
		object Value { get; }
	}
}

namespace JohnDeere.RepresentationSystem
{
	/// <summary>
	/// A number as on the card. SourceValue is in SourceUnitOfMeasure (its DomainID is the card's
	/// unit string). TargetValue is in metres, with TargetUnitLabel "m", where that unit is a
	/// length; any other unit is not converted: TargetValue is SourceValue and TargetUnitLabel
	/// the same unit string.
	/// </summary>
	public class VariableNumber
	{
		public VariableNumber(double value, string unit)
		{
			SourceValue = value;
			SourceUnitOfMeasure = new UnitOfMeasure(unit);
		}

		public double SourceValue { get; private set; }

		public UnitOfMeasure SourceUnitOfMeasure { get; private set; }

		public double TargetValue
		{
			get { return IsLength ? TorraNor.COM.UOM.mpsUnits.Convert(SourceValue, SourceUnit, TorraNor.COM.UOM.MPS_UOM_Units.uomMeter) : SourceValue; }
		}

		public string TargetUnitLabel
		{
			get { return IsLength ? "m" : SourceUnitOfMeasure.DomainID; }
		}

		/// <summary>The unit engine stand-in's unit for the card's unit string.</summary>
		private TorraNor.COM.UOM.MPS_UOM_Units SourceUnit
		{
			get { return TorraNor.COM.UOM.mpsUnits.FromCardUnit(SourceUnitOfMeasure.DomainID); }
		}

		private bool IsLength
		{
			get { return TorraNor.COM.UOM.mpsUnits.DomainOf(SourceUnit) == TorraNor.COM.UOM.MPS_UOM_Domains.uomDomainLength; }
		}

		public override string ToString()
		{
			string value = SourceValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
			return SourceUnitOfMeasure.DomainID.Length > 0 ? value + " " + SourceUnitOfMeasure.DomainID : value;
		}
	}

	/// <summary>
	/// One column of logged values: what it represents, its unit, and (Value) the current
	/// point's value as an ISpatialValue….
	/// </summary>
	public class VariableRepresentationColumn
	{
		private readonly Func<object> _value;

		public VariableRepresentationColumn(string representationDomainId, string unit, Func<object> value)
		{
			RepresentationDomainId = representationDomainId;
			SourceUnitOfMeasure = new UnitOfMeasure(unit);
			_value = value;
		}

		public string RepresentationDomainId { get; private set; }

		public UnitOfMeasure SourceUnitOfMeasure { get; private set; }

		public string SourceUnitOfMeasureDomainId
		{
			get { return SourceUnitOfMeasure.DomainID; }
		}

		public object Value
		{
			get { return _value(); }
		}
	}
}

namespace JohnDeere.UnitSystem
{
	/// <summary>A unit, named by the card's unit string.</summary>
	public class UnitOfMeasure
	{
		public UnitOfMeasure(string domainId)
		{
			DomainID = domainId ?? "";
		}

		public string DomainID { get; private set; }

		public override string ToString()
		{
			return DomainID;
		}
	}
}

// Namespaces src/ has a using for that hold nothing the plug-in calls. A namespace with no type
// does not reach another assembly, so each holds one internal marker.
namespace JohnDeere.EIC.Models.Location
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.Models.RCD.Meta
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.Models.RCD.Spatial
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.Models.RCD.VRS
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.ModelsImpl.Interpreters
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.ModelsImpl.DataModels
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.SpatialTools
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.SpatialTools.Common
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.EIC.SpatialTools.Shapes
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.RepresentationSystem.Abstracts
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.RepresentationSystem.Implementations
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.RepresentationSystem.Interfaces
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.UnitSystem.Core
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.UnitSystem.Core.Shared
{
	internal static class NamespaceMarker
	{
	}
}

namespace JohnDeere.UnitSystem.Core.Templates
{
	internal static class NamespaceMarker
	{
	}
}
