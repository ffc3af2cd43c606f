// Stand-in for the host program's (TorraNor.COM.FODM) enumerations. Each file of the plug-in
// spells the members its own way; every spelling a file uses is declared here, and the
// spellings of one role share one value (the role is named in the comment above each group).
namespace TorraNor.COM.FODM
{
	public enum FODM_ProgressTypes
	{
		// scan: range is the number of streams
		FODM_PT_Determinate = 0,
		fodProgressLoad = 0,
		fodmPROGRESS_NORMAL = 0,
		FODM_info_Counter = 0,
		PROGRESSTYPE_Simple = 0,
		fodDeterminate = 0,
		// work: range is 100 per item
		FODM_PT_Indeterminate = 1,
		ptData = 1,
		fodProgressWork = 1,
		fodmPROGRESS_PERCENT = 1,
		PROGRESSTYPE_Calibrating = 1,
		fodDeterminateWithCancel = 1,
		FODM_Progress_Percentage = 1,
		FODM_Progress_Labeled = 1,
	}

	public enum FODM_ColumnAlignments
	{
		// left
		FODM_CA_LeftJustify = 0,
		cmLeftAlign = 0,
		fodAlignLeft = 0,
		fodmALIGN_LEFT = 0,
		COLALIGNMENT_Left = 0,
		// right
		FODM_CA_RightJustify = 1,
		cmRightAlign = 1,
		fodAlignRight = 1,
		fodmALIGN_RIGHT = 1,
		COLALIGNMENT_Right = 1,
	}

	public enum FODM_MappableStates
	{
		// site is good
		fodmEditable = 0,
		mpsMappable = 0,
		FODM_MSTATE_YIELD = 0,
		mpsNone = 0,
		fodmMapRecordStateActive = 0,
		mstLoaded = 0,
		FODM_MappableState_Ok = 0,
		fodmMappableStateInside = 0,
		// a value is missing
		fodmMappedMissing = 1,
		mpsNotAvailable = 1,
		FODM_MSTATE_CAPTURE_INVALID = 1,
		fodmMapRecordStateError = 1,
		mstNullValue = 1,
		FODM_MappableState_DataNotCollected = 1,
		// not recording
		fodmMappedWatch = 2,
		mpsNotMappable = 2,
		FODM_MSTATE_HARVESTING = 2,
		mpsNotCutting = 2,
		fodmMapRecordStateOutOfProduction = 2,
		mstError = 2,
		FODM_MappableState_DataOutOfRange = 2,
		fodmMappableStateOutside = 2,
		// application: time or distance out of reach
		mpsIdle = 3,
		fodmMappableStateSystemError = 3,
		// application: paused
		mpsOutOfBounds = 4,
		fodmMappableStatePaused = 4,
	}

	public enum FODM_DomainTypes
	{
		// client
		FODM_DomainType_Client = 0,
		// farm
		FODM_DomainType_Farm = 1,
		fodmDmnTypeVineyard = 1,
		mpsDomainTypeFarm = 1,
		FODM_DTYPE_HASFIELD = 1,
		fpdFarm = 1,
		fodmDomainTypeCustom = 1,
		dtFarm = 1,
		// field
		FODM_DomainType_Field = 2,
		fodmDmnTypeBlock = 2,
		mpsDomainTypeField = 2,
		FODM_DTYPE_FIELD = 2,
		fpdField = 2,
		fodmDomainTypeField = 2,
		dtField = 2,
	}

	/// <summary>The farm and field domain types under the spelling src/GS3RCDAppFile.cs uses.</summary>
	public static class MPS_DomainTypes
	{
		public const FODM_DomainTypes impsDomainTypeFarm = FODM_DomainTypes.FODM_DomainType_Farm;
		public const FODM_DomainTypes impsDomainTypeField = FODM_DomainTypes.FODM_DomainType_Field;
	}

	/// <summary>Region types, passed to GetRegion as a number.</summary>
	public enum FODM_RegionTypes
	{
		// logged data
		FODM_RTYPE_LOGGING = 1,
		fodmRegionTypeHarvest = 1,
	}

	public enum IfoRegionFileTypes
	{
		// logged data
		ftFCD = 1,
	}

	public enum MPS_DataSources
	{
		// logged data
		impsDataSourceOriginal = 1,
	}

	public enum FODM_SourceModes
	{
		// application, second argument: none
		mpsNone = 0,
		impsComponentConfigured = 0,
		// harvest component (both arguments)
		fodmSourceReadOnly = 1,
		fodmSourceMixed = 1,
		mpsProduct = 1,
		smAABoth = 1,
		FODM_SMODE_OPT = 1,
		FODM_LocationSource_Sensor = 1,
		FODM_WEMSource_Sensor = 1,
		// application width: entered
		mpsManualEntry = 2,
		impsComponentDiscrete = 2,
		// application width: the machine's
		mpsMachine = 3,
		impsComponentMachine = 3,
	}

	public enum FODM_ProductTypes
	{
		// harvested commodity
		FODM_ProductType_Commodity = 1,
		fodmProductTypePrimary = 1,
		mpsProductTypeCommodity = 1,
		FODM_PRODTYPE_FORAGE = 1,
		fodmProductTypeProduct = 1,
		ptCommodity = 1,
		FODM_ProductType_Forage = 1,
		// chemical (herbicide, the default spray)
		FODM_ProductType_Chemical = 2,
		mpsProductType_Spray = 2,
		impsProdHerbicide = 2,
		// additive
		mpsProductType_Additive = 3,
		impsProdAdditive = 3,
		// carrier
		mpsProductType_Carrier = 4,
		impsProdCarrier = 4,
		// fungicide
		mpsProductType_Fungicide = 5,
		impsProdFungicide = 5,
		// growth regulator
		mpsProductType_GrowthRegulator = 6,
		impsProdGrowthRegulator = 6,
		// insecticide
		mpsProductType_Insecticide = 7,
		impsProdInsecticide = 7,
		// fertilizer
		FODM_ProductType_Fertilizer = 8,
		mpsProductType_Fertilizer = 8,
		impsProdFertilizer = 8,
		// tank mix
		mpsProductType_Mix = 9,
		impsProdMix = 9,
		// seed
		FODM_ProductType_Seed = 10,
		mpsProductType_Seed = 10,
		impsProdSeed = 10,
	}

	public enum FODM_ProductForms
	{
		// unknown, any
		FODM_ProductForm_Unknown = 0,
		mpsProductFormAny = 0,
		impsProdFormUnknown = 0,
		// liquid
		FODM_ProductForm_Liquid = 1,
		mpsProductFormLiquid = 1,
		impsProdFormLiquid = 1,
		FODM_PRODFORM_LIQUID = 1,
		// dry, solid, granular
		FODM_ProductForm_Dry = 2,
		mpsProductFormSolid = 2,
		mpsProductFormDry = 2,
		impsProdFormGranular = 2,
		pfSolid = 2,
		// seed
		FODM_ProductForm_Seed = 3,
		mpsProductFormSeed = 3,
		impsProdFormRoundGranule = 3,
		// harvested grain
		fodmProductFormVariety = 4,
		fodmProductFormWet = 4,
	}

	[System.Flags]
	public enum FODM_PublishMasks
	{
		// every resource kind
		fodPublishMaskAll = 0x7FFF,
		// prescriptions with a grid size
		FODM_PUBLISH_RX_GRIDSIZE = 0x8000,
		fodPublishMaskCustom1 = 0x8000,
	}

	[System.Flags]
	public enum FODM_PublishFlags
	{
		// no flags
		FODM_NO_PUBLISH_FLAGS = 0,
		fodPublishNone = 0,
	}

	public enum FODM_RxTypes
	{
	}
}
