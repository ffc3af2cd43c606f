// Stand-in for the host program's unit engine (TorraNor.COM.UOM, ProgID
// "mpsUOMEngine.mpsUOMFactory"): units of measure, values held in a unit, commodity units (a bulk
// unit of a stated weight), conversion between units by their dimensions and factors, and the
// card's unit strings ("in", "lb1ac-1", "lb2000ton-1", ...) mapped to units through one table.
//
// Every unit has a dimension (powers of length, mass, time, volume, count and angle) and a factor
// to the base unit of that dimension: m, kg, s, l, one count, degree; area is m^2, a ratio or
// percent has no dimension. A compound unit is a numerator over a denominator. Units made while
// running (BuildCustom, a commodity unit, a numerator/denominator pair the list below lacks) get
// numbers from 1000 up.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TorraNor.COM.UOM
{
	/// <summary>Units: simple units by dimension, then compound units (numerator per denominator).</summary>
	public enum MPS_UOM_Units
	{
		uomNone = 0,

		// length (base m)
		uomMeter = 1,
		uomCentimeter = 2,
		uomMillimeter = 3,
		uomKilometer = 4,
		uomInch = 5,
		uomFoot = 6,
		uomMile = 7,

		// time (base s)
		uomSecond = 10,
		uomMillisecond = 11,
		uomMinute = 12,
		uomHour = 13,

		// mass (base kg)
		uomKilogram = 20,
		uomPound = 21,
		uomMetricTon = 22,
		uomShortTon = 23,

		// area (base m^2)
		uomSquareMeter = 30,
		uomHectare = 31,
		uomAcre = 32,
		uomSquareFoot = 33,

		// volume (base l)
		uomLiter = 40,
		uomMilliliter = 41,
		uomGallon = 42,
		uomFluidOunce = 43,
		uomPint = 44,
		uomCubicFoot = 45,
		uomBushel = 46,

		// count
		uomCount = 50,
		uomSeed = 51,
		uomKiloSeed = 52,

		// ratio, angle, force
		uomPercent = 60,
		uomDegree = 70,
		uomNewton = 80,
		uomPoundForce = 81,

		// compound units (numerator per denominator)
		uomPoundPerPound = 100,
		uomPoundPerShortTon = 101,
		uomPoundPerBushel = 102,
		uomKilogramPerSecond = 110,
		uomPoundPerSecond = 111,
		uomMetricTonPerHour = 112,
		uomPoundPerAcre = 120,
		uomKilogramPerHectare = 121,
		uomGallonPerAcre = 122,
		uomLiterPerHectare = 123,
		uomFluidOuncePerAcre = 124,
		uomSeedPerAcre = 125,
		uomSeedPerHectare = 126,
		uomKiloSeedPerAcre = 127,
		uomKiloSeedPerHectare = 128,
		uomPintPerAcre = 129,
		uomCubicFootPerAcre = 130,
		uomMilePerHour = 140,
		uomKilometerPerHour = 141,
		uomMeterPerSecond = 142,
	}

	/// <summary>What a unit measures. A compound unit's domain comes from its numerator and
	/// denominator (pounds per acre: mass per area).</summary>
	public enum MPS_UOM_Domains
	{
		uomDomainNone = 0,
		uomDomainLength = 1,
		uomDomainArea = 2,
		uomDomainVolume = 3,
		uomDomainMass = 4,
		uomDomainTime = 5,
		uomDomainCount = 6,
		uomDomainRatio = 7,
		uomDomainAngle = 8,
		uomDomainForce = 9,
		uomDomainVelocity = 10,
		uomDomainMassPerArea = 11,
		uomDomainVolumePerArea = 12,
		uomDomainCountPerArea = 13,
		uomDomainMassPerTime = 14,
		uomDomainVolumePerTime = 15,
		uomDomainMassPerVolume = 16,
		uomDomainOther = 99,
	}

	public interface ImpsUOMFactory
	{
		ImpsUOM GetUOM(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator);
		ImpsUOM GetUOM2(MPS_UOM_Units eUnit);
		ImpsUOMValue GetUOMValue(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator);
		ImpsUOMValue GetUOMValue2(MPS_UOM_Units eUnit);
		ImpsUOMValue GetUOMValue3(MPS_UOM_Units eUnit, double dValue);
		ImpsUOMValue GetUOMValueEx(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator, double dValue);
		ImpsCommodityUOM GetCommodityUOM(MPS_UOM_Units eMassUnit, MPS_UOM_Units eBulkUnit, double dMassPerBulkUnit,
			double dPayableMoisture, bool bOption1, bool bOption2);
		ImpsUOMValue BuildCustom(double dFactor, MPS_UOM_Units eBaseUnit, string sName, string sAbbreviation, string sDescription);
		double Convert(double dValue, ImpsUOM oFrom, ImpsUOM oTo);
		MPS_UOM_Units DeereUOMToTorraNor(string sDeereUnit);
		ImpsUOM DeereUOMToTorraNorUOM(string sDeereUnit);
		ImpsUOMValue DeereUOMToTorraNorUOMValue(string sDeereUnit, double dValue);
	}

	public interface ImpsUOM
	{
		MPS_UOM_Units Unit { get; }
		MPS_UOM_Units Numerator { get; }
	}

	public interface ImpsCommodityUOM : ImpsUOM
	{
		bool CalcAsTurnout { set; }
	}

	public interface ImpsUOMValue
	{
		double Value { get; set; }
		MPS_UOM_Units Unit { get; }
		MPS_UOM_Units Numerator { get; }
		MPS_UOM_Units Denominator { get; }
		MPS_UOM_Domains Domain { get; }
		string Name { get; }
		void LoadValue(double dValue, MPS_UOM_Units eUnit);
		void LoadValue(double dValue, MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator);
		double Convert(MPS_UOM_Units eTo, double dFactor, MPS_UOM_Units eFactorNumerator, MPS_UOM_Units eFactorDenominator);
	}

	/// <summary>The unit engine the plug-in creates by ProgID.</summary>
	[ComVisible(true)]
	[ProgId("mpsUOMEngine.mpsUOMFactory")]
	public class mpsUOMFactory : ImpsUOMFactory
	{
		public ImpsUOM GetUOM(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator)
		{
			return new mpsUOM(mpsUnits.Combine(eNumerator, eDenominator));
		}

		public ImpsUOM GetUOM2(MPS_UOM_Units eUnit)
		{
			return new mpsUOM(eUnit);
		}

		public ImpsUOMValue GetUOMValue(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator)
		{
			return new mpsUOMValue(eNumerator, eDenominator, 0.0);
		}

		public ImpsUOMValue GetUOMValue2(MPS_UOM_Units eUnit)
		{
			return new mpsUOMValue(eUnit, 0.0);
		}

		public ImpsUOMValue GetUOMValue3(MPS_UOM_Units eUnit, double dValue)
		{
			return new mpsUOMValue(eUnit, dValue);
		}

		public ImpsUOMValue GetUOMValueEx(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator, double dValue)
		{
			return new mpsUOMValue(eNumerator, eDenominator, dValue);
		}

		/// <summary>A bulk unit that weighs dMassPerBulkUnit of the mass unit: (lb, bu, 56) is a
		/// bushel of 56 lb. Mass converts to it and back through that weight.</summary>
		public ImpsCommodityUOM GetCommodityUOM(MPS_UOM_Units eMassUnit, MPS_UOM_Units eBulkUnit, double dMassPerBulkUnit,
			double dPayableMoisture, bool bOption1, bool bOption2)
		{
			return new mpsCommodityUOM(eMassUnit, eBulkUnit, dMassPerBulkUnit, dPayableMoisture, bOption1, bOption2);
		}

		/// <summary>A new unit of dFactor times the base unit, under the given name; the same unit
		/// asked for again is the same unit. Gives a zero value in it.</summary>
		public ImpsUOMValue BuildCustom(double dFactor, MPS_UOM_Units eBaseUnit, string sName, string sAbbreviation, string sDescription)
		{
			return new mpsUOMValue(mpsUnits.RegisterCustom(dFactor, eBaseUnit, sName, sAbbreviation), 0.0);
		}

		public double Convert(double dValue, ImpsUOM oFrom, ImpsUOM oTo)
		{
			return mpsUnits.Convert(dValue, oFrom == null ? MPS_UOM_Units.uomNone : oFrom.Unit,
				oTo == null ? MPS_UOM_Units.uomNone : oTo.Unit);
		}

		/// <summary>The unit a card unit string names; a string the table lacks gives no unit.</summary>
		public MPS_UOM_Units DeereUOMToTorraNor(string sDeereUnit)
		{
			return mpsUnits.FromCardUnit(sDeereUnit);
		}

		public ImpsUOM DeereUOMToTorraNorUOM(string sDeereUnit)
		{
			return new mpsUOM(mpsUnits.FromCardUnit(sDeereUnit));
		}

		public ImpsUOMValue DeereUOMToTorraNorUOMValue(string sDeereUnit, double dValue)
		{
			return new mpsUOMValue(mpsUnits.FromCardUnit(sDeereUnit), dValue);
		}
	}

	/// <summary>A unit of measure: a unit, or a numerator per denominator.</summary>
	public class mpsUOM : ImpsUOM
	{
		private readonly MPS_UOM_Units _eUnit;

		public mpsUOM(MPS_UOM_Units eUnit)
		{
			_eUnit = eUnit;
		}

		public mpsUOM(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator)
		{
			_eUnit = mpsUnits.Combine(eNumerator, eDenominator);
		}

		public MPS_UOM_Units Unit
		{
			get { return _eUnit; }
		}

		public MPS_UOM_Units Numerator
		{
			get { return mpsUnits.NumeratorOf(_eUnit); }
		}

		public override string ToString()
		{
			return mpsUnits.AbbreviationOf(_eUnit);
		}
	}

	/// <summary>A commodity's bulk unit of a stated weight, such as a bushel of 56 lb. Its unit is a
	/// mass unit of that weight, so mass converts to it and back through the weight.</summary>
	public class mpsCommodityUOM : mpsUOM, ImpsCommodityUOM
	{
		private readonly MPS_UOM_Units _eMassUnit;
		private readonly MPS_UOM_Units _eBulkUnit;
		private readonly double _dMassPerBulkUnit;
		private readonly double _dPayableMoisture;
		private readonly bool _bOption1;
		private readonly bool _bOption2;

		public mpsCommodityUOM(MPS_UOM_Units eMassUnit, MPS_UOM_Units eBulkUnit, double dMassPerBulkUnit,
			double dPayableMoisture, bool bOption1, bool bOption2)
			: base(mpsUnits.RegisterCommodity(eMassUnit, eBulkUnit, dMassPerBulkUnit))
		{
			_eMassUnit = eMassUnit;
			_eBulkUnit = eBulkUnit;
			_dMassPerBulkUnit = dMassPerBulkUnit;
			_dPayableMoisture = dPayableMoisture;
			_bOption1 = bOption1;
			_bOption2 = bOption2;
		}

		public MPS_UOM_Units MassUnit
		{
			get { return _eMassUnit; }
		}

		public MPS_UOM_Units BulkUnit
		{
			get { return _eBulkUnit; }
		}

		/// <summary>How much of the mass unit one bulk unit weighs.</summary>
		public double MassPerBulkUnit
		{
			get { return _dMassPerBulkUnit; }
		}

		public double PayableMoisture
		{
			get { return _dPayableMoisture; }
		}

		public bool CalcAsTurnout { get; set; }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}, payable moisture {1}%{2}", base.ToString(),
				_dPayableMoisture, CalcAsTurnout ? ", as turnout" : "");
		}
	}

	/// <summary>A number in a unit.</summary>
	public class mpsUOMValue : ImpsUOMValue
	{
		private MPS_UOM_Units _eUnit;
		private double _dValue;

		public mpsUOMValue()
			: this(MPS_UOM_Units.uomNone, 0.0)
		{
		}

		public mpsUOMValue(MPS_UOM_Units eUnit, double dValue)
		{
			_eUnit = eUnit;
			_dValue = dValue;
		}

		public mpsUOMValue(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator, double dValue)
			: this(mpsUnits.Combine(eNumerator, eDenominator), dValue)
		{
		}

		public double Value
		{
			get { return _dValue; }
			set { _dValue = value; }
		}

		public MPS_UOM_Units Unit
		{
			get { return _eUnit; }
		}

		public MPS_UOM_Units Numerator
		{
			get { return mpsUnits.NumeratorOf(_eUnit); }
		}

		public MPS_UOM_Units Denominator
		{
			get { return mpsUnits.DenominatorOf(_eUnit); }
		}

		public MPS_UOM_Domains Domain
		{
			get { return mpsUnits.DomainOf(_eUnit); }
		}

		public string Name
		{
			get { return mpsUnits.NameOf(_eUnit); }
		}

		public void LoadValue(double dValue, MPS_UOM_Units eUnit)
		{
			LoadValue(dValue, eUnit, MPS_UOM_Units.uomNone);
		}

		/// <summary>Takes a number given in numerator per denominator. A value that has a unit of the
		/// same dimension keeps its unit and holds the number converted into it (12 in loaded into a
		/// value in ft holds 1); a value without a unit, or of another dimension, takes the given
		/// unit. A number given in no unit is taken as it stands.</summary>
		public void LoadValue(double dValue, MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator)
		{
			MPS_UOM_Units eLoaded = mpsUnits.Combine(eNumerator, eDenominator);
			if (mpsUnits.IsNone(eLoaded))
			{
				_dValue = dValue;
			}
			else if (!mpsUnits.IsNone(_eUnit) && mpsUnits.CanConvert(eLoaded, _eUnit))
			{
				_dValue = mpsUnits.Convert(dValue, eLoaded, _eUnit);
			}
			else
			{
				_eUnit = eLoaded;
				_dValue = dValue;
			}
		}

		/// <summary>The number in another unit. The value is first multiplied by dFactor, given in
		/// factor numerator per factor denominator (a density such as lb per gal lets a volume turn
		/// into a mass). A factor in no unit relates the base units: 1.0 takes 1 l to 1 kg.</summary>
		public double Convert(MPS_UOM_Units eTo, double dFactor, MPS_UOM_Units eFactorNumerator, MPS_UOM_Units eFactorDenominator)
		{
			return mpsUnits.ConvertWithFactor(_dValue, _eUnit, eTo, dFactor, mpsUnits.Combine(eFactorNumerator, eFactorDenominator));
		}

		public override string ToString()
		{
			string sUnit = mpsUnits.AbbreviationOf(_eUnit);
			string sValue = _dValue.ToString(CultureInfo.InvariantCulture);
			return sUnit.Length == 0 ? sValue : sValue + " " + sUnit;
		}
	}

	/// <summary>The units: each unit's dimension and factor, the card unit strings, and the units
	/// made while running. Shared by every factory, as unit numbers are.</summary>
	internal static class mpsUnits
	{
		// dimension positions
		private const int L = 0;   // length, m
		private const int M = 1;   // mass, kg
		private const int T = 2;   // time, s
		private const int V = 3;   // volume, l
		private const int N = 4;   // count
		private const int A = 5;   // angle, degree
		private const int DIMENSIONS = 6;

		private sealed class Definition
		{
			public MPS_UOM_Units Unit;
			public string Abbreviation;
			public string Name;
			public int[] Dimension;
			public double Factor;          // size in base units
			public MPS_UOM_Domains Domain;
			public bool IsCompound;
			public MPS_UOM_Units Numerator;
			public MPS_UOM_Units Denominator;
			public MPS_UOM_Units BulkUnit;  // a commodity unit's bulk unit, else no unit
		}

		private static readonly object _oLock = new object();
		private static readonly Dictionary<MPS_UOM_Units, Definition> _units = new Dictionary<MPS_UOM_Units, Definition>();
		private static readonly Dictionary<string, MPS_UOM_Units> _cardUnits = new Dictionary<string, MPS_UOM_Units>(StringComparer.Ordinal);
		private static readonly Dictionary<string, MPS_UOM_Units> _madeUnits = new Dictionary<string, MPS_UOM_Units>(StringComparer.Ordinal);
		private static readonly Dictionary<long, MPS_UOM_Units> _compounds = new Dictionary<long, MPS_UOM_Units>();
		private static int _nNextUnit = 1000;

		static mpsUnits()
		{
			Simple(MPS_UOM_Units.uomNone, "", "no unit", MPS_UOM_Domains.uomDomainNone, 1.0);

			Simple(MPS_UOM_Units.uomMeter, "m", "metre", MPS_UOM_Domains.uomDomainLength, 1.0, L, 1);
			Simple(MPS_UOM_Units.uomCentimeter, "cm", "centimetre", MPS_UOM_Domains.uomDomainLength, 0.01, L, 1);
			Simple(MPS_UOM_Units.uomMillimeter, "mm", "millimetre", MPS_UOM_Domains.uomDomainLength, 0.001, L, 1);
			Simple(MPS_UOM_Units.uomKilometer, "km", "kilometre", MPS_UOM_Domains.uomDomainLength, 1000.0, L, 1);
			Simple(MPS_UOM_Units.uomInch, "in", "inch", MPS_UOM_Domains.uomDomainLength, 0.0254, L, 1);
			Simple(MPS_UOM_Units.uomFoot, "ft", "foot", MPS_UOM_Domains.uomDomainLength, 0.3048, L, 1);
			Simple(MPS_UOM_Units.uomMile, "mi", "mile", MPS_UOM_Domains.uomDomainLength, 1609.344, L, 1);

			Simple(MPS_UOM_Units.uomSecond, "s", "second", MPS_UOM_Domains.uomDomainTime, 1.0, T, 1);
			Simple(MPS_UOM_Units.uomMillisecond, "ms", "millisecond", MPS_UOM_Domains.uomDomainTime, 0.001, T, 1);
			Simple(MPS_UOM_Units.uomMinute, "min", "minute", MPS_UOM_Domains.uomDomainTime, 60.0, T, 1);
			Simple(MPS_UOM_Units.uomHour, "h", "hour", MPS_UOM_Domains.uomDomainTime, 3600.0, T, 1);

			Simple(MPS_UOM_Units.uomKilogram, "kg", "kilogram", MPS_UOM_Domains.uomDomainMass, 1.0, M, 1);
			Simple(MPS_UOM_Units.uomPound, "lb", "pound", MPS_UOM_Domains.uomDomainMass, 0.45359237, M, 1);
			Simple(MPS_UOM_Units.uomMetricTon, "t", "metric ton", MPS_UOM_Domains.uomDomainMass, 1000.0, M, 1);
			Simple(MPS_UOM_Units.uomShortTon, "ton", "short ton", MPS_UOM_Domains.uomDomainMass, 907.18474, M, 1);

			Simple(MPS_UOM_Units.uomSquareMeter, "m2", "square metre", MPS_UOM_Domains.uomDomainArea, 1.0, L, 2);
			Simple(MPS_UOM_Units.uomHectare, "ha", "hectare", MPS_UOM_Domains.uomDomainArea, 10000.0, L, 2);
			Simple(MPS_UOM_Units.uomAcre, "ac", "acre", MPS_UOM_Domains.uomDomainArea, 4046.8564224, L, 2);
			Simple(MPS_UOM_Units.uomSquareFoot, "ft2", "square foot", MPS_UOM_Domains.uomDomainArea, 0.09290304, L, 2);

			Simple(MPS_UOM_Units.uomLiter, "l", "litre", MPS_UOM_Domains.uomDomainVolume, 1.0, V, 1);
			Simple(MPS_UOM_Units.uomMilliliter, "ml", "millilitre", MPS_UOM_Domains.uomDomainVolume, 0.001, V, 1);
			Simple(MPS_UOM_Units.uomGallon, "gal", "US gallon", MPS_UOM_Domains.uomDomainVolume, 3.785411784, V, 1);
			Simple(MPS_UOM_Units.uomFluidOunce, "floz", "US fluid ounce", MPS_UOM_Domains.uomDomainVolume, 0.0295735295625, V, 1);
			Simple(MPS_UOM_Units.uomPint, "pt", "US pint", MPS_UOM_Domains.uomDomainVolume, 0.473176473, V, 1);
			Simple(MPS_UOM_Units.uomCubicFoot, "ft3", "cubic foot", MPS_UOM_Domains.uomDomainVolume, 28.316846592, V, 1);
			Simple(MPS_UOM_Units.uomBushel, "bu", "US bushel", MPS_UOM_Domains.uomDomainVolume, 35.23907016688, V, 1);

			Simple(MPS_UOM_Units.uomCount, "count", "count", MPS_UOM_Domains.uomDomainCount, 1.0, N, 1);
			Simple(MPS_UOM_Units.uomSeed, "seeds", "seed", MPS_UOM_Domains.uomDomainCount, 1.0, N, 1);
			Simple(MPS_UOM_Units.uomKiloSeed, "ksds", "thousand seeds", MPS_UOM_Domains.uomDomainCount, 1000.0, N, 1);

			Simple(MPS_UOM_Units.uomPercent, "%", "percent", MPS_UOM_Domains.uomDomainRatio, 0.01);
			Simple(MPS_UOM_Units.uomDegree, "deg", "degree", MPS_UOM_Domains.uomDomainAngle, 1.0, A, 1);
			Simple(MPS_UOM_Units.uomNewton, "N", "newton", MPS_UOM_Domains.uomDomainForce, 1.0, L, 1, M, 1, T, -2);
			Simple(MPS_UOM_Units.uomPoundForce, "lbf", "pound-force", MPS_UOM_Domains.uomDomainForce, 4.4482216152605, L, 1, M, 1, T, -2);

			Compound(MPS_UOM_Units.uomPoundPerPound, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound);
			Compound(MPS_UOM_Units.uomPoundPerShortTon, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomShortTon);
			Compound(MPS_UOM_Units.uomPoundPerBushel, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomBushel);
			Compound(MPS_UOM_Units.uomKilogramPerSecond, MPS_UOM_Units.uomKilogram, MPS_UOM_Units.uomSecond);
			Compound(MPS_UOM_Units.uomPoundPerSecond, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
			Compound(MPS_UOM_Units.uomMetricTonPerHour, MPS_UOM_Units.uomMetricTon, MPS_UOM_Units.uomHour);
			Compound(MPS_UOM_Units.uomPoundPerAcre, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomAcre);
			Compound(MPS_UOM_Units.uomKilogramPerHectare, MPS_UOM_Units.uomKilogram, MPS_UOM_Units.uomHectare);
			Compound(MPS_UOM_Units.uomGallonPerAcre, MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomAcre);
			Compound(MPS_UOM_Units.uomLiterPerHectare, MPS_UOM_Units.uomLiter, MPS_UOM_Units.uomHectare);
			Compound(MPS_UOM_Units.uomFluidOuncePerAcre, MPS_UOM_Units.uomFluidOunce, MPS_UOM_Units.uomAcre);
			Compound(MPS_UOM_Units.uomSeedPerAcre, MPS_UOM_Units.uomSeed, MPS_UOM_Units.uomAcre);
			Compound(MPS_UOM_Units.uomSeedPerHectare, MPS_UOM_Units.uomSeed, MPS_UOM_Units.uomHectare);
			Compound(MPS_UOM_Units.uomKiloSeedPerAcre, MPS_UOM_Units.uomKiloSeed, MPS_UOM_Units.uomAcre);
			Compound(MPS_UOM_Units.uomKiloSeedPerHectare, MPS_UOM_Units.uomKiloSeed, MPS_UOM_Units.uomHectare);
			Compound(MPS_UOM_Units.uomPintPerAcre, MPS_UOM_Units.uomPint, MPS_UOM_Units.uomAcre);
			Compound(MPS_UOM_Units.uomCubicFootPerAcre, MPS_UOM_Units.uomCubicFoot, MPS_UOM_Units.uomAcre);
			Compound(MPS_UOM_Units.uomMilePerHour, MPS_UOM_Units.uomMile, MPS_UOM_Units.uomHour);
			Compound(MPS_UOM_Units.uomKilometerPerHour, MPS_UOM_Units.uomKilometer, MPS_UOM_Units.uomHour);
			Compound(MPS_UOM_Units.uomMeterPerSecond, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomSecond);

			// The card's unit strings: a unit name, or units with their powers ("lb1ac-1" is lb^1 ac^-1).
			// "lb2000ton-1" is the card's pounds per (2000 lb) short ton.
			Card("in", MPS_UOM_Units.uomInch);
			Card("ft", MPS_UOM_Units.uomFoot);
			Card("m", MPS_UOM_Units.uomMeter);
			Card("cm", MPS_UOM_Units.uomCentimeter);
			Card("mm", MPS_UOM_Units.uomMillimeter);
			Card("km", MPS_UOM_Units.uomKilometer);
			Card("mi", MPS_UOM_Units.uomMile);
			Card("arcdeg", MPS_UOM_Units.uomDegree);
			Card("deg", MPS_UOM_Units.uomDegree);
			Card("s", MPS_UOM_Units.uomSecond);
			Card("ms", MPS_UOM_Units.uomMillisecond);
			Card("min", MPS_UOM_Units.uomMinute);
			Card("h", MPS_UOM_Units.uomHour);
			Card("hr", MPS_UOM_Units.uomHour);
			Card("lb", MPS_UOM_Units.uomPound);
			Card("kg", MPS_UOM_Units.uomKilogram);
			Card("t", MPS_UOM_Units.uomMetricTon);
			Card("ton", MPS_UOM_Units.uomShortTon);
			Card("bu", MPS_UOM_Units.uomBushel);
			Card("lb1lb-1", MPS_UOM_Units.uomPoundPerPound);
			Card("lb2000ton-1", MPS_UOM_Units.uomPoundPerShortTon);
			Card("lb1ton-1", MPS_UOM_Units.uomPoundPerShortTon);
			Card("lb1bu-1", MPS_UOM_Units.uomPoundPerBushel);
			Card("prcnt", MPS_UOM_Units.uomPercent);
			Card("count", MPS_UOM_Units.uomCount);
			Card("seeds", MPS_UOM_Units.uomSeed);
			Card("ksds", MPS_UOM_Units.uomKiloSeed);
			Card("ac", MPS_UOM_Units.uomAcre);
			Card("ha", MPS_UOM_Units.uomHectare);
			Card("m2", MPS_UOM_Units.uomSquareMeter);
			Card("ft2", MPS_UOM_Units.uomSquareFoot);
			Card("gal", MPS_UOM_Units.uomGallon);
			Card("l", MPS_UOM_Units.uomLiter);
			Card("ml", MPS_UOM_Units.uomMilliliter);
			Card("floz", MPS_UOM_Units.uomFluidOunce);
			Card("pt", MPS_UOM_Units.uomPint);
			Card("ft3", MPS_UOM_Units.uomCubicFoot);
			Card("kg1s-1", MPS_UOM_Units.uomKilogramPerSecond);
			Card("lb1s-1", MPS_UOM_Units.uomPoundPerSecond);
			Card("t1h-1", MPS_UOM_Units.uomMetricTonPerHour);
			Card("lb1ac-1", MPS_UOM_Units.uomPoundPerAcre);
			Card("kg1ha-1", MPS_UOM_Units.uomKilogramPerHectare);
			Card("gal1ac-1", MPS_UOM_Units.uomGallonPerAcre);
			Card("l1ha-1", MPS_UOM_Units.uomLiterPerHectare);
			Card("floz1ac-1", MPS_UOM_Units.uomFluidOuncePerAcre);
			Card("pt1ac-1", MPS_UOM_Units.uomPintPerAcre);
			Card("ft31ac-1", MPS_UOM_Units.uomCubicFootPerAcre);
			Card("seeds1ac-1", MPS_UOM_Units.uomSeedPerAcre);
			Card("seeds1ha-1", MPS_UOM_Units.uomSeedPerHectare);
			Card("ksds1ac-1", MPS_UOM_Units.uomKiloSeedPerAcre);
			Card("ksds1ha-1", MPS_UOM_Units.uomKiloSeedPerHectare);
			Card("N", MPS_UOM_Units.uomNewton);
			Card("lbf", MPS_UOM_Units.uomPoundForce);
			Card("mph", MPS_UOM_Units.uomMilePerHour);
			Card("km1hr-1", MPS_UOM_Units.uomKilometerPerHour);
			Card("m1s-1", MPS_UOM_Units.uomMeterPerSecond);
		}

		private static void Simple(MPS_UOM_Units eUnit, string sAbbreviation, string sName, MPS_UOM_Domains eDomain,
			double dFactor, params int[] nPowers)
		{
			Definition oDef = new Definition();
			oDef.Unit = eUnit;
			oDef.Abbreviation = sAbbreviation;
			oDef.Name = sName;
			oDef.Dimension = new int[DIMENSIONS];
			for (int i = 0; i + 1 < nPowers.Length; i += 2)
				oDef.Dimension[nPowers[i]] = nPowers[i + 1];
			oDef.Factor = dFactor;
			oDef.Domain = eDomain;
			oDef.Numerator = eUnit;
			oDef.Denominator = MPS_UOM_Units.uomNone;
			_units[eUnit] = oDef;
		}

		private static Definition Compound(MPS_UOM_Units eUnit, MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator)
		{
			Definition oNum = Find(eNumerator);
			Definition oDen = Find(eDenominator);
			Definition oDef = new Definition();
			oDef.Unit = eUnit;
			oDef.Abbreviation = AbbreviationOf(eNumerator) + "/" + AbbreviationOf(eDenominator);
			oDef.Name = NameOf(eNumerator) + " per " + NameOf(eDenominator);
			oDef.Dimension = new int[DIMENSIONS];
			for (int i = 0; i < DIMENSIONS; i++)
				oDef.Dimension[i] = DimensionOf(oNum)[i] - DimensionOf(oDen)[i];
			oDef.Factor = FactorOf(oNum) / FactorOf(oDen);
			oDef.Domain = CompoundDomain(oNum == null ? MPS_UOM_Domains.uomDomainNone : oNum.Domain,
				oDen == null ? MPS_UOM_Domains.uomDomainNone : oDen.Domain);
			oDef.IsCompound = true;
			oDef.Numerator = eNumerator;
			oDef.Denominator = eDenominator;
			_units[eUnit] = oDef;
			_compounds[CompoundKey(eNumerator, eDenominator)] = eUnit;
			return oDef;
		}

		private static void Card(string sCardUnit, MPS_UOM_Units eUnit)
		{
			_cardUnits[sCardUnit] = eUnit;
		}

		private static MPS_UOM_Domains CompoundDomain(MPS_UOM_Domains eNumerator, MPS_UOM_Domains eDenominator)
		{
			if (eDenominator == MPS_UOM_Domains.uomDomainNone)
				return eNumerator;
			if (eNumerator == eDenominator)
				return MPS_UOM_Domains.uomDomainRatio;
			if (eDenominator == MPS_UOM_Domains.uomDomainArea)
			{
				if (eNumerator == MPS_UOM_Domains.uomDomainMass)
					return MPS_UOM_Domains.uomDomainMassPerArea;
				if (eNumerator == MPS_UOM_Domains.uomDomainVolume)
					return MPS_UOM_Domains.uomDomainVolumePerArea;
				if (eNumerator == MPS_UOM_Domains.uomDomainCount)
					return MPS_UOM_Domains.uomDomainCountPerArea;
			}
			if (eDenominator == MPS_UOM_Domains.uomDomainTime)
			{
				if (eNumerator == MPS_UOM_Domains.uomDomainMass)
					return MPS_UOM_Domains.uomDomainMassPerTime;
				if (eNumerator == MPS_UOM_Domains.uomDomainVolume)
					return MPS_UOM_Domains.uomDomainVolumePerTime;
				if (eNumerator == MPS_UOM_Domains.uomDomainLength)
					return MPS_UOM_Domains.uomDomainVelocity;
			}
			if (eNumerator == MPS_UOM_Domains.uomDomainMass && eDenominator == MPS_UOM_Domains.uomDomainVolume)
				return MPS_UOM_Domains.uomDomainMassPerVolume;
			return MPS_UOM_Domains.uomDomainOther;
		}

		private static Definition Find(MPS_UOM_Units eUnit)
		{
			lock (_oLock)
			{
				Definition oDef;
				return _units.TryGetValue(eUnit, out oDef) ? oDef : null;
			}
		}

		// A unit number nothing defines (a number read back from elsewhere) counts as no unit.
		private static int[] DimensionOf(Definition oDef)
		{
			return oDef == null ? new int[DIMENSIONS] : oDef.Dimension;
		}

		private static double FactorOf(Definition oDef)
		{
			return oDef == null ? 1.0 : oDef.Factor;
		}

		public static bool IsNone(MPS_UOM_Units eUnit)
		{
			Definition oDef = Find(eUnit);
			return oDef == null || oDef.Unit == MPS_UOM_Units.uomNone;
		}

		public static string AbbreviationOf(MPS_UOM_Units eUnit)
		{
			Definition oDef = Find(eUnit);
			return oDef == null ? "" : oDef.Abbreviation;
		}

		public static string NameOf(MPS_UOM_Units eUnit)
		{
			Definition oDef = Find(eUnit);
			return oDef == null ? "" : oDef.Name;
		}

		public static MPS_UOM_Domains DomainOf(MPS_UOM_Units eUnit)
		{
			Definition oDef = Find(eUnit);
			return oDef == null ? MPS_UOM_Domains.uomDomainNone : oDef.Domain;
		}

		public static MPS_UOM_Units NumeratorOf(MPS_UOM_Units eUnit)
		{
			Definition oDef = Find(eUnit);
			return oDef == null ? eUnit : oDef.Numerator;
		}

		public static MPS_UOM_Units DenominatorOf(MPS_UOM_Units eUnit)
		{
			Definition oDef = Find(eUnit);
			return oDef == null ? MPS_UOM_Units.uomNone : oDef.Denominator;
		}

		/// <summary>The unit numerator per denominator: the numerator itself over no unit, else the
		/// compound unit of the two (made on first use when the list lacks it).</summary>
		public static MPS_UOM_Units Combine(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator)
		{
			if (IsNone(eDenominator))
				return eNumerator;
			lock (_oLock)
			{
				MPS_UOM_Units eUnit;
				if (_compounds.TryGetValue(CompoundKey(eNumerator, eDenominator), out eUnit))
					return eUnit;
				eUnit = (MPS_UOM_Units)_nNextUnit++;
				Compound(eUnit, eNumerator, eDenominator);
				return eUnit;
			}
		}

		private static long CompoundKey(MPS_UOM_Units eNumerator, MPS_UOM_Units eDenominator)
		{
			return ((long)(int)eNumerator << 32) | (uint)(int)eDenominator;
		}

		/// <summary>A unit of dFactor times the base unit; the same request gives the same unit.</summary>
		public static MPS_UOM_Units RegisterCustom(double dFactor, MPS_UOM_Units eBaseUnit, string sName, string sAbbreviation)
		{
			string sKey = string.Format(CultureInfo.InvariantCulture, "custom|{0}|{1:R}|{2}|{3}", (int)eBaseUnit, dFactor, sName, sAbbreviation);
			lock (_oLock)
			{
				MPS_UOM_Units eUnit;
				if (_madeUnits.TryGetValue(sKey, out eUnit))
					return eUnit;
				Definition oBase = Find(eBaseUnit);
				Definition oDef = new Definition();
				eUnit = (MPS_UOM_Units)_nNextUnit++;
				oDef.Unit = eUnit;
				oDef.Abbreviation = string.IsNullOrEmpty(sAbbreviation) ? (sName ?? "") : sAbbreviation;
				oDef.Name = string.IsNullOrEmpty(sName) ? oDef.Abbreviation : sName;
				oDef.Dimension = (int[])DimensionOf(oBase).Clone();
				oDef.Factor = dFactor * FactorOf(oBase);
				oDef.Domain = oBase == null ? MPS_UOM_Domains.uomDomainNone : oBase.Domain;
				oDef.Numerator = eUnit;
				oDef.Denominator = MPS_UOM_Units.uomNone;
				_units[eUnit] = oDef;
				_madeUnits[sKey] = eUnit;
				return eUnit;
			}
		}

		/// <summary>The unit of one bulk unit of a commodity: a mass unit as heavy as
		/// dMassPerBulkUnit of the mass unit ("bu (56 lb)").</summary>
		public static MPS_UOM_Units RegisterCommodity(MPS_UOM_Units eMassUnit, MPS_UOM_Units eBulkUnit, double dMassPerBulkUnit)
		{
			string sKey = string.Format(CultureInfo.InvariantCulture, "commodity|{0}|{1}|{2:R}", (int)eMassUnit, (int)eBulkUnit, dMassPerBulkUnit);
			lock (_oLock)
			{
				MPS_UOM_Units eUnit;
				if (_madeUnits.TryGetValue(sKey, out eUnit))
					return eUnit;
				Definition oMass = Find(eMassUnit);
				Definition oDef = new Definition();
				eUnit = (MPS_UOM_Units)_nNextUnit++;
				string sWeight = dMassPerBulkUnit.ToString(CultureInfo.InvariantCulture) + " " + AbbreviationOf(eMassUnit);
				oDef.Unit = eUnit;
				oDef.Abbreviation = AbbreviationOf(eBulkUnit) + " (" + sWeight + ")";
				oDef.Name = NameOf(eBulkUnit) + " of " + sWeight;
				oDef.Dimension = (int[])DimensionOf(oMass).Clone();
				oDef.Factor = dMassPerBulkUnit * FactorOf(oMass);
				oDef.Domain = oMass == null ? MPS_UOM_Domains.uomDomainNone : oMass.Domain;
				oDef.Numerator = eUnit;
				oDef.Denominator = MPS_UOM_Units.uomNone;
				oDef.BulkUnit = eBulkUnit;
				_units[eUnit] = oDef;
				_madeUnits[sKey] = eUnit;
				return eUnit;
			}
		}

		/// <summary>The unit a card unit string names; no unit for an empty or unknown string.</summary>
		public static MPS_UOM_Units FromCardUnit(string sCardUnit)
		{
			MPS_UOM_Units eUnit;
			if (sCardUnit != null && _cardUnits.TryGetValue(sCardUnit.Trim(), out eUnit))
				return eUnit;
			return MPS_UOM_Units.uomNone;
		}

		public static bool CanConvert(MPS_UOM_Units eFrom, MPS_UOM_Units eTo)
		{
			return SameDimension(DimensionOf(Find(eFrom)), DimensionOf(Find(eTo)));
		}

		/// <summary>The number dValue in eFrom, in eTo. No unit on either side leaves the number as
		/// it is. A commodity unit converts to mass through its weight, and to its bulk unit's
		/// dimension one for one (35.24 l is 1 bu, one "bu (56 lb)"). Other units of different
		/// dimensions cannot convert.</summary>
		public static double Convert(double dValue, MPS_UOM_Units eFrom, MPS_UOM_Units eTo)
		{
			if (IsNone(eFrom) || IsNone(eTo))
				return dValue;
			Definition oFrom = Find(eFrom);
			Definition oTo = Find(eTo);
			if (!SameDimension(oFrom.Dimension, oTo.Dimension))
			{
				if (!IsNone(oTo.BulkUnit) && CanConvert(eFrom, oTo.BulkUnit))
					return Convert(dValue, eFrom, oTo.BulkUnit);
				if (!IsNone(oFrom.BulkUnit) && CanConvert(oFrom.BulkUnit, eTo))
					return Convert(dValue, oFrom.BulkUnit, eTo);
				throw new InvalidOperationException("Cannot convert " + Describe(oFrom) + " to " + Describe(oTo) + ".");
			}
			return dValue * oFrom.Factor / oTo.Factor;
		}

		/// <summary>dValue in eFrom times dFactor in eFactorUnit, in eTo. A factor in no unit
		/// relates the base units when the two units' dimensions differ.</summary>
		public static double ConvertWithFactor(double dValue, MPS_UOM_Units eFrom, MPS_UOM_Units eTo, double dFactor, MPS_UOM_Units eFactorUnit)
		{
			double dProduct = dValue * dFactor;
			if (IsNone(eFrom) || IsNone(eTo))
				return dProduct;
			Definition oFrom = Find(eFrom);
			Definition oTo = Find(eTo);
			if (IsNone(eFactorUnit))
				return dProduct * oFrom.Factor / oTo.Factor;
			Definition oFactor = Find(eFactorUnit);
			int[] nProduct = new int[DIMENSIONS];
			for (int i = 0; i < DIMENSIONS; i++)
				nProduct[i] = oFrom.Dimension[i] + oFactor.Dimension[i];
			if (!SameDimension(nProduct, oTo.Dimension))
				throw new InvalidOperationException("Cannot convert " + Describe(oFrom) + " times " + Describe(oFactor)
					+ " to " + Describe(oTo) + ".");
			return dProduct * oFrom.Factor * oFactor.Factor / oTo.Factor;
		}

		private static bool SameDimension(int[] nFirst, int[] nSecond)
		{
			for (int i = 0; i < DIMENSIONS; i++)
			{
				if (nFirst[i] != nSecond[i])
					return false;
			}
			return true;
		}

		private static string Describe(Definition oDef)
		{
			return oDef.Abbreviation.Length > 0 ? oDef.Abbreviation : oDef.Name;
		}
	}
}
