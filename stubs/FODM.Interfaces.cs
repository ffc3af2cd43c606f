// Stand-in for the host program's (TorraNor.COM.FODM) interfaces through which a reader hands
// its data to the host: the device loader and its file list, the callback, properties, the
// summary loader and the summary it fills (domains, crops, products, tasks, operators,
// machines with their parts, regions with their uses and sites).
using System;
using System.Collections;
using System.Collections.Generic;
using TorraNor.COM.UOM;

namespace TorraNor.COM.FODM
{
	/// <summary>A collection the host gives back: an int index is a 1-based position, anything
	/// else a key; an index that matches nothing gives null.</summary>
	public interface IfoItems<out T> : IEnumerable<T>
	{
		T this[object vKey] { get; }
		int Count { get; }
	}

	public interface IfoCallBack
	{
		void StartProgress(FODM_ProgressTypes eType, double dMin, double dMax);
		bool Progress(double dValue);
		void EndProgress();
	}

	public interface IfoValues
	{
		void Add(string sValue);
	}

	public interface IfoProperty
	{
		string Key { get; }
		string Name { get; }
		string Value { get; set; }
		IfoValues Values { get; }
	}

	public interface IfoProperties : IEnumerable
	{
		IfoProperty this[object vKey] { get; }
		IfoProperty Create(string sKey, string sName, string sValue);
		IfoProperty Add(IfoProperty oProperty);
	}

	public interface IfoFile
	{
		string Key { get; }
		string FullPath { get; }
		string Folder { get; }
		string Name { get; }
		string Extension { get; }
		bool Cartesian { get; }
		string ProjectionCode { get; }
		IfoProperties Properties { get; }
		bool Selected { get; set; }
		object Tag { get; set; }
	}

	public interface IfoFiles : IEnumerable
	{
		IfoFile Add(IfoFile oFile);
		IfoFile Create(string sKey, string sFullPath, bool bSelected, bool bCartesian, string sProjectionCode);
	}

	public interface IfoDevice
	{
		IfoFiles Files { get; }
	}

	public interface IfoDeviceLoader
	{
		IfoDevice Device { get; }
		IfoProperty AddDeviceProperty(string sKey, string sName, string sValue);
		IfoProperty AddFilesProperty(string sKey, string sCaption, int nWidth, FODM_ColumnAlignments eAlignment, bool bVisible);
	}

	public interface IfoSyncFactory
	{
		string AppName { set; }
	}

	// --- resources ---------------------------------------------------------------------------

	public interface IfoDomain
	{
		string Key { get; }
		string Name { get; }
		FODM_DomainTypes DomainType { get; }
		string ParentKey { get; }
		string GUID { get; set; }
		ImpsUOMValue ReportedArea { get; }
		string BoundaryWKT { get; set; }
	}

	public interface IfoCrop
	{
		string Key { get; }
		string Name { get; }
		IfoProperties Properties { get; }
	}

	public interface IfoTask
	{
		string Key { get; }
		string Name { get; }
		string GUID { get; set; }
	}

	public interface IfoOperator
	{
		string Key { get; }
		string Name { get; }
		string GUID { get; set; }
		IfoProperties Properties { get; }
	}

	public interface IfoMixElement
	{
		IfoProduct Product { get; }
		ImpsUOMValue Quantity { get; }
	}

	public interface IfoMixElements : IEnumerable<IfoMixElement>
	{
		ImpsUOMValue MixQuantity { get; }
		IfoMixElement Carrier { get; set; }
		IfoMixElement Create(IfoProduct oProduct, ImpsUOMValue oQuantity);
	}

	public interface IfoProduct
	{
		string Key { get; }
		string Name { get; }
		string GUID { get; set; }
		string SubType { get; set; }
		FODM_ProductTypes ProductType { get; }
		FODM_ProductForms ProductForm { get; }
		ImpsUOM AppUOM { get; }
		IfoMixElements MixElements { get; }
		void AssignUnits(ImpsUOM oAppUOM, ImpsUOMValue oAppValue, ImpsUOM oAltUOM, ImpsUOMValue oAltValue);
	}

	public interface IfoOffset
	{
		ImpsUOMValue CenterLateralOffset { get; }
		void Initialize(MPS_UOM_Units eUnit, double dLateral, double dInline, double dVertical, double dWidth);
	}

	public interface IfoComponentParent
	{
	}

	public interface IfoContainerParent
	{
	}

	public interface IfoMachine : IfoComponentParent, IfoContainerParent
	{
		string Key { get; }
		string Name { get; }
		bool IsMachine { get; }
		string GUID { get; set; }
		string SubType { get; set; }
		ImpsUOMValue MaxWidth { get; }
		IfoOffset Offset { get; }
	}

	public interface IfoComponent : IfoComponentParent
	{
		string Code { get; }
		IfoOffset Offset { get; }
	}

	public interface IfoContainer : IfoContainerParent
	{
		object XREF { get; set; }
		ImpsUOMValue Capacity { get; }
		IfoItems<IfoContainer> Containers { get; }
	}

	public interface IfoSensor
	{
		string Name { get; }
		object XREF { get; set; }
	}

	// --- regions -----------------------------------------------------------------------------

	public interface IfoExtent
	{
		void AddTime(DateTime dtTime);
		void ResetTime();
	}

	public interface IfoMachineUse
	{
	}

	public interface IfoComponentUse
	{
		string Key { get; }
	}

	public interface IfoSensorUse
	{
		ImpsUOMValue Value { get; }
	}

	public interface IfoSensorUse3 : IfoSensorUse
	{
		IfoSensor Sensor { get; }
		IfoComponentUse ComponentUse { get; }
	}

	public interface IfoContainerUse
	{
		IfoContainer Container { get; }
		IfoItems<IfoSensorUse> SensorUses { get; }
	}

	public interface IfoProductUse
	{
	}

	public interface IfoContainerProductUse
	{
	}

	public interface IfoOperatorUse
	{
	}

	/// <summary>A logged point of a region: its position and each sensor use's value, in the
	/// order of the region's SensorUses.</summary>
	public interface IfoSite
	{
		double X { get; }
		double Y { get; }
		double[] SensorValues { get; }
		FODM_MappableStates State { get; }
	}

	public interface IfoRegion
	{
		string Key { get; }
		IfoDomain Field { get; }
		IEnumerable<IfoSite> Sites { get; }
		string Notes { set; }
		IfoExtent Extent { get; }
		IfoProperties UserProperties { get; }
		IfoItems<IfoMachineUse> MachineUses { get; }
		IfoItems<IfoOperatorUse> OperatorUses { get; }
		IfoItems<IfoSensorUse> SensorUses { get; }
		IfoItems<IfoContainerUse> ContainerUses { get; }
		IfoItems<IfoProductUse> ProductUses { get; }
	}

	public interface IfoRegions : IfoItems<IfoRegion>
	{
	}

	public interface IfoRegionLoader
	{
		IfoRegion Region { get; }
		IfoMachineUse AddMachineUse(IfoMachine oMachine, IfoMachineUse oParent, string sKey, bool bPrimary);
		IfoProductUse AddProductUse(IfoProduct oProduct);
		IfoContainerProductUse LinkProductToContainer(IfoProductUse oProductUse, IfoContainerUse oContainerUse, double dFactor);
		void AddOperatorUse(IfoOperator oOperator, ImpsUOMValue oAllocation);
		void SetComponentUseEngaged(string sComponentUseKey, bool bEngaged);
		void AddFCDSite(double dX, double dY, double dTime, FODM_MappableStates eState, bool bRecording, short nHeading,
			ImpsUOMValue oValue1, ImpsUOMValue oValue2, ImpsUOMValue oValue3, ImpsUOMValue oValue4);
		void Update();
	}

	// --- summary -----------------------------------------------------------------------------

	public interface IfoSummary3
	{
		IfoItems<IfoDomain> Domains { get; }
		IfoItems<IfoCrop> Crops { get; }
		IfoItems<IfoProduct> Products { get; }
		IfoItems<IfoTask> Tasks { get; }
		IfoItems<IfoOperator> Operators { get; }
		IfoItems<IfoMachine> Machines { get; }
		IfoItems<IfoComponent> Components { get; }
		IfoItems<IfoSensor> Sensors { get; }
		IfoRegions Regions { get; }
		IfoProperties Properties { get; }
	}

	public interface IfoSummaryLoader
	{
		IfoSummary3 Summary { get; }
		void UpdateDeviceProperty(string sKey, string sValue);
		IfoMachine AddMachine(string sKey, string sName, string sDescription, bool bIsMachine, ImpsUOMValue oMaxWidth = null,
			ImpsUOM oOffsetUOM = null, double dLateral = 0, double dVertical = 0, double dInline = 0, double dWidth = 0);
		IfoContainer AddContainer(IfoContainerParent oParent, string sCode, string sName, string sDescription, ImpsUOMValue oCapacity);
		IfoComponent AddComponent(IfoComponentParent oParent, string sCode, string sName, string sDescription, ImpsUOM oOffsetUOM,
			double dLateral, double dWidth, double dInline, double dVertical, FODM_SourceModes eWidthSource, FODM_SourceModes eOffsetSource);
		IfoSensor AddSensor(IfoComponent oComponent, string sCode, string sName, string sDescription, string sSensorType,
			ImpsUOMValue oUnit, bool bCalculated, bool bLogged, object oTag, IfoContainer oContainer);
		IfoSensor AddSlaveSensor(IfoComponent oComponent, string sCode, string sName, string sDescription, IfoSensor oMaster, IfoContainer oContainer);
		IfoOperator AddOperator(string sKey, string sName, string sDescription);
	}

	public interface IfoSummaryLoader3 : IfoSummaryLoader
	{
		IfoDomain AddDomain(string sKey, string sName, FODM_DomainTypes eType, string sParentKey, string sDescription);
		IfoDomain AddDomainEx(string sKey, string sName, FODM_DomainTypes eType, string sParentKey, string sDescription, string sGUID);
		IfoCrop AddCrop(string sKey, string sName, string sDescription);
		void AddCommodityToCrop(string sCropKey, string sProductKey);
		IfoProduct AddProductEx(string sKey, string sName, string sDescription, ImpsUOM oAppUOM,
			FODM_ProductTypes eType, FODM_ProductForms eForm, ImpsUOMValue oMixQuantity);
		IfoTask AddTask(string sKey, string sName, string sDescription);
		IfoRegionLoader GetRegion(string sKey, int nRegionType, IfoDomain oField, string sName);
	}
}
