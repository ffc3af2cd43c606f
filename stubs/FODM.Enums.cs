// Stand-in for the host program's (TorraNor.COM.FODM) enumerations: the members the plug-in uses,
// each with what it means in the comment above it.
namespace TorraNor.COM.FODM
{
	public enum FODM_ProgressTypes
	{
		// scan: range is the number of streams
		fodmPROGRESS_NORMAL = 0,
		// work: range is 100 per item
		fodmPROGRESS_PERCENT = 1,
	}

	public enum FODM_ColumnAlignments
	{
		// left
		fodmALIGN_LEFT = 0,
		// right
		fodmALIGN_RIGHT = 1,
	}

	public enum FODM_MappableStates
	{
		// site is good
		mpsMappable = 0,
		// a value is missing
		mpsNotAvailable = 1,
		// not recording
		mpsNotMappable = 2,
		// application: time or distance out of reach
		mpsIdle = 3,
		// application: paused
		mpsOutOfBounds = 4,
	}

	public enum FODM_DomainTypes
	{
		// client
		FODM_DomainType_Client = 0,
		// farm
		FODM_DomainType_Farm = 1,
		// field
		FODM_DomainType_Field = 2,
	}

	/// <summary>Region types, passed to GetRegion as a number.</summary>
	public enum FODM_RegionTypes
	{
		// logged data
		FODM_RTYPE_LOGGING = 1,
	}

	public enum FODM_SourceModes
	{
		// application, second argument: none
		mpsNone = 0,
		// harvest component (both arguments)
		mpsProduct = 1,
		// application width: entered
		mpsManualEntry = 2,
		// application width: the machine's
		mpsMachine = 3,
	}

	public enum FODM_ProductTypes
	{
		// harvested commodity
		mpsProductTypeCommodity = 1,
		// chemical (herbicide, the default spray)
		mpsProductType_Spray = 2,
		// additive
		mpsProductType_Additive = 3,
		// carrier
		mpsProductType_Carrier = 4,
		// fungicide
		mpsProductType_Fungicide = 5,
		// growth regulator
		mpsProductType_GrowthRegulator = 6,
		// insecticide
		mpsProductType_Insecticide = 7,
		// fertilizer
		mpsProductType_Fertilizer = 8,
		// tank mix
		mpsProductType_Mix = 9,
		// seed
		mpsProductType_Seed = 10,
	}

	public enum FODM_ProductForms
	{
		// unknown, any
		FODM_ProductForm_Unknown = 0,
		// liquid
		FODM_ProductForm_Liquid = 1,
		// dry, solid, granular
		FODM_ProductForm_Dry = 2,
		// seed
		FODM_ProductForm_Seed = 3,
		// harvested grain
		fodmProductFormWet = 4,
	}

	[System.Flags]
	public enum FODM_PublishMasks
	{
		// every resource kind
		fodPublishMaskAll = 0x7FFF,
		// prescriptions with a grid size
		FODM_PUBLISH_RX_GRIDSIZE = 0x8000,
	}

	[System.Flags]
	public enum FODM_PublishFlags
	{
		// no flags
		FODM_NO_PUBLISH_FLAGS = 0,
	}

	public enum FODM_RxTypes
	{
	}
}
