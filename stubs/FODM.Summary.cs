// Stand-in for the host program's (TorraNor.COM.FODM) summary loader (ProgID
// FODM.foSummaryLoader) and the summary it fills. It keeps what the readers hand it (domains,
// crops and their commodities, products and mixes, tasks, operators, machines with their
// components, containers, sensors and slave sensors, regions) and gives it back by key. An Add
// with a key already present adds nothing and returns null. It records; it holds no farm logic.
//
// Keys: a domain, crop, product, task, operator, machine or region is found under the key it was
// added with. A component, container or sensor is found under its parent's key, "/" and its code
// without a leading slash: the sensor "/CottonFlow" of the machine "GS2Picker" is
// "GS2Picker/CottonFlow" (sensors are keyed under their machine, whatever component holds them;
// components and containers under their parent).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using TorraNor.COM.UOM;

namespace TorraNor.COM.FODM
{
	/// <summary>Unit values for the loader, made by the host's unit engine (ProgID mpsUOMEngine.mpsUOMFactory).</summary>
	public static class foUnits
	{
		private static ImpsUOMFactory _factory;

		public static ImpsUOMFactory Factory
		{
			get
			{
				if (_factory == null)
				{
					foreach (Type oType in typeof(foUnits).Assembly.GetTypes())
					{
						ProgIdAttribute oProgId = (ProgIdAttribute)Attribute.GetCustomAttribute(oType, typeof(ProgIdAttribute));
						if (oProgId != null && oProgId.Value == "mpsUOMEngine.mpsUOMFactory")
							_factory = (ImpsUOMFactory)Activator.CreateInstance(oType);
					}
				}
				return _factory;
			}
		}

		/// <summary>A value in the given unit (no unit when null).</summary>
		public static ImpsUOMValue Of(ImpsUOM oUnit, double dValue)
		{
			return Factory.GetUOMValue3(oUnit == null ? MPS_UOM_Units.uomNone : oUnit.Unit, dValue);
		}

		/// <summary>A value in the given unit.</summary>
		public static ImpsUOMValue Of(MPS_UOM_Units eUnit, double dValue)
		{
			return Factory.GetUOMValue3(eUnit, dValue);
		}

		/// <summary>A new value of 0 in the unit of the given value (no unit when null).</summary>
		public static ImpsUOMValue Like(ImpsUOMValue oUnit)
		{
			return Factory.GetUOMValue3(oUnit == null ? MPS_UOM_Units.uomNone : oUnit.Unit, 0);
		}
	}

	public class foDomain : IfoDomain
	{
		public foDomain(string sKey, string sName, FODM_DomainTypes eType, string sParentKey, string sDescription, string sGUID)
		{
			Key = sKey;
			Name = sName;
			DomainType = eType;
			ParentKey = sParentKey;
			Description = sDescription;
			GUID = sGUID;
			ReportedArea = foUnits.Of((ImpsUOM)null, 0);
		}

		public string Key { get; private set; }
		public string Name { get; private set; }
		public FODM_DomainTypes DomainType { get; private set; }
		public string ParentKey { get; private set; }
		public string Description { get; private set; }
		public string GUID { get; set; }
		public ImpsUOMValue ReportedArea { get; private set; }
		public string BoundaryWKT { get; set; }
	}

	public class foCrop : IfoCrop
	{
		private readonly foProperties _properties = new foProperties();

		public foCrop(string sKey, string sName, string sDescription)
		{
			Key = sKey;
			Name = sName;
			Description = sDescription;
			Commodities = new List<string>();
		}

		public string Key { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }

		public IfoProperties Properties
		{
			get { return _properties; }
		}

		/// <summary>Keys of the products given as this crop's commodities.</summary>
		public List<string> Commodities { get; private set; }
	}

	public class foTask : IfoTask
	{
		public foTask(string sKey, string sName, string sDescription)
		{
			Key = sKey;
			Name = sName;
			Description = sDescription;
		}

		public string Key { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string GUID { get; set; }
	}

	public class foOperator : IfoOperator
	{
		private readonly foProperties _properties = new foProperties();

		public foOperator(string sKey, string sName, string sDescription)
		{
			Key = sKey;
			Name = sName;
			Description = sDescription;
		}

		public string Key { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string GUID { get; set; }

		public IfoProperties Properties
		{
			get { return _properties; }
		}
	}

	public class foMixElement : IfoMixElement
	{
		public foMixElement(IfoProduct oProduct, ImpsUOMValue oQuantity)
		{
			Product = oProduct;
			Quantity = oQuantity;
		}

		public IfoProduct Product { get; private set; }
		public ImpsUOMValue Quantity { get; private set; }
	}

	public class foMixElements : IfoMixElements
	{
		private readonly List<foMixElement> _elements = new List<foMixElement>();

		public foMixElements(ImpsUOMValue oMixQuantity)
		{
			MixQuantity = oMixQuantity;
		}

		public ImpsUOMValue MixQuantity { get; private set; }
		public IfoMixElement Carrier { get; set; }

		public int Count
		{
			get { return _elements.Count; }
		}

		public IfoMixElement Create(IfoProduct oProduct, ImpsUOMValue oQuantity)
		{
			foMixElement oElement = new foMixElement(oProduct, oQuantity);
			_elements.Add(oElement);
			return oElement;
		}

		public IEnumerator<IfoMixElement> GetEnumerator()
		{
			return _elements.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _elements.GetEnumerator();
		}
	}

	public class foProduct : IfoProduct
	{
		public foProduct(string sKey, string sName, string sDescription, ImpsUOM oAppUOM, FODM_ProductTypes eType, FODM_ProductForms eForm, ImpsUOMValue oMixQuantity)
		{
			Key = sKey;
			Name = sName;
			Description = sDescription;
			AppUOM = oAppUOM;
			ProductType = eType;
			ProductForm = eForm;
			MixElements = new foMixElements(oMixQuantity);
		}

		public string Key { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string GUID { get; set; }
		public string SubType { get; set; }
		public FODM_ProductTypes ProductType { get; private set; }
		public FODM_ProductForms ProductForm { get; private set; }
		public ImpsUOM AppUOM { get; private set; }
		public IfoMixElements MixElements { get; private set; }
		public ImpsUOMValue AppValue { get; private set; }
		public ImpsUOM AltUOM { get; private set; }
		public ImpsUOMValue AltValue { get; private set; }

		public void AssignUnits(ImpsUOM oAppUOM, ImpsUOMValue oAppValue, ImpsUOM oAltUOM, ImpsUOMValue oAltValue)
		{
			AppUOM = oAppUOM;
			AppValue = oAppValue;
			AltUOM = oAltUOM;
			AltValue = oAltValue;
		}
	}

	/// <summary>Offsets of a machine or component, in one unit.</summary>
	public class foOffset : IfoOffset
	{
		public foOffset(ImpsUOM oUnit, double dLateral, double dInline, double dVertical, double dWidth)
		{
			CenterLateralOffset = foUnits.Of(oUnit, dLateral);
			InlineOffset = foUnits.Of(oUnit, dInline);
			VerticalOffset = foUnits.Of(oUnit, dVertical);
			Width = foUnits.Of(oUnit, dWidth);
		}

		public ImpsUOMValue CenterLateralOffset { get; private set; }
		public ImpsUOMValue InlineOffset { get; private set; }
		public ImpsUOMValue VerticalOffset { get; private set; }
		public ImpsUOMValue Width { get; private set; }

		public void Initialize(MPS_UOM_Units eUnit, double dLateral, double dInline, double dVertical, double dWidth)
		{
			CenterLateralOffset = foUnits.Of(eUnit, dLateral);
			InlineOffset = foUnits.Of(eUnit, dInline);
			VerticalOffset = foUnits.Of(eUnit, dVertical);
			Width = foUnits.Of(eUnit, dWidth);
		}
	}

	/// <summary>What machines and their components have in common: a key and the parts they hold.</summary>
	public abstract class foPart
	{
		protected foPart(foMachine oMachine, string sKey, string sCode, string sName, string sDescription)
		{
			Machine = oMachine;
			Key = sKey;
			Code = sCode;
			Name = sName;
			Description = sDescription;
			Components = new foItems<foComponent>();
			Sensors = new foItems<foSensor>();
		}

		public foMachine Machine { get; private set; }
		public string Key { get; private set; }
		public string Code { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }

		/// <summary>The components directly under this part.</summary>
		public foItems<foComponent> Components { get; private set; }

		/// <summary>The sensors (and slave sensors) this part holds.</summary>
		public foItems<foSensor> Sensors { get; private set; }
	}

	public class foMachine : foPart, IfoMachine
	{
		public foMachine(string sKey, string sName, string sDescription, bool bIsMachine, ImpsUOMValue oMaxWidth, IfoOffset oOffset)
			: base(null, sKey, sKey, sName, sDescription)
		{
			IsMachine = bIsMachine;
			MaxWidth = oMaxWidth;
			Offset = oOffset;
			Containers = new foItems<foContainer>();
			AllComponents = new foItems<foComponent>();
			AllContainers = new foItems<foContainer>();
			AllSensors = new foItems<foSensor>();
		}

		/// <summary>True for a machine, false for an implement.</summary>
		public bool IsMachine { get; private set; }
		public string GUID { get; set; }
		public string SubType { get; set; }
		public ImpsUOMValue MaxWidth { get; private set; }
		public IfoOffset Offset { get; private set; }

		/// <summary>The containers directly on the machine.</summary>
		public foItems<foContainer> Containers { get; private set; }

		/// <summary>Every component, container and sensor of the machine, in the order added.</summary>
		public foItems<foComponent> AllComponents { get; private set; }
		public foItems<foContainer> AllContainers { get; private set; }
		public foItems<foSensor> AllSensors { get; private set; }
	}

	public class foComponent : foPart, IfoComponent, IfoComponentParent
	{
		public foComponent(foMachine oMachine, foPart oParent, string sKey, string sCode, string sName, string sDescription,
			IfoOffset oOffset, FODM_SourceModes eWidthSource, FODM_SourceModes eOffsetSource)
			: base(oMachine, sKey, sCode, sName, sDescription)
		{
			Parent = oParent;
			Offset = oOffset;
			WidthSource = eWidthSource;
			OffsetSource = eOffsetSource;
		}

		public foPart Parent { get; private set; }
		public IfoOffset Offset { get; private set; }
		public FODM_SourceModes WidthSource { get; private set; }
		public FODM_SourceModes OffsetSource { get; private set; }
	}

	public class foContainer : IfoContainer
	{
		public foContainer(foMachine oMachine, object oParent, string sKey, string sCode, string sName, string sDescription, ImpsUOMValue oCapacity)
		{
			Machine = oMachine;
			Parent = oParent;
			Key = sKey;
			Code = sCode;
			Name = sName;
			Description = sDescription;
			Capacity = oCapacity;
			Containers = new foItems<foContainer>();
		}

		public foMachine Machine { get; private set; }
		/// <summary>The machine or container holding this one.</summary>
		public object Parent { get; private set; }
		public string Key { get; private set; }
		public string Code { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public object XREF { get; set; }
		public ImpsUOMValue Capacity { get; private set; }

		public foItems<foContainer> Containers { get; private set; }

		IfoItems<IfoContainer> IfoContainer.Containers
		{
			get { return Containers; }
		}
	}

	public class foSensor : IfoSensor
	{
		public foSensor(foMachine oMachine, foComponent oComponent, string sKey, string sCode, string sName, string sDescription,
			string sSensorType, ImpsUOMValue oUnit, foSensor oMaster, foContainer oContainer)
		{
			Machine = oMachine;
			Component = oComponent;
			Key = sKey;
			Code = sCode;
			Name = sName;
			Description = sDescription;
			SensorType = sSensorType;
			Unit = oUnit;
			Master = oMaster;
			Container = oContainer;
		}

		public foMachine Machine { get; private set; }
		/// <summary>The component holding the sensor; null when none was given.</summary>
		public foComponent Component { get; private set; }
		public string Key { get; private set; }
		public string Code { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string SensorType { get; private set; }
		/// <summary>The unit the sensor measures in, as a value.</summary>
		public ImpsUOMValue Unit { get; private set; }
		/// <summary>The master of a slave sensor; null for a sensor of its own.</summary>
		public foSensor Master { get; private set; }
		public foContainer Container { get; private set; }
		public object XREF { get; set; }
	}

	public class foSummary : IfoSummary3
	{
		private readonly foProperties _properties = new foProperties();
		private readonly foRegions _regions = new foRegions();

		public foSummary()
		{
			Domains = new foItems<foDomain>();
			Crops = new foItems<foCrop>();
			Products = new foItems<foProduct>();
			Tasks = new foItems<foTask>();
			Operators = new foItems<foOperator>();
			Machines = new foItems<foMachine>();
			Components = new foItems<foComponent>();
			Containers = new foItems<foContainer>();
			Sensors = new foItems<foSensor>();
			DeviceProperties = new foProperties();
		}

		public foItems<foDomain> Domains { get; private set; }
		public foItems<foCrop> Crops { get; private set; }
		public foItems<foProduct> Products { get; private set; }
		public foItems<foTask> Tasks { get; private set; }
		public foItems<foOperator> Operators { get; private set; }
		public foItems<foMachine> Machines { get; private set; }
		public foItems<foComponent> Components { get; private set; }
		public foItems<foContainer> Containers { get; private set; }
		/// <summary>Every sensor and slave sensor of every machine.</summary>
		public foItems<foSensor> Sensors { get; private set; }
		/// <summary>The device properties the readers updated, with their last values.</summary>
		public foProperties DeviceProperties { get; private set; }

		public foRegions Regions
		{
			get { return _regions; }
		}

		/// <summary>The user properties defined for the summary.</summary>
		public IfoProperties Properties
		{
			get { return _properties; }
		}

		IfoItems<IfoDomain> IfoSummary3.Domains
		{
			get { return Domains; }
		}

		IfoItems<IfoCrop> IfoSummary3.Crops
		{
			get { return Crops; }
		}

		IfoItems<IfoProduct> IfoSummary3.Products
		{
			get { return Products; }
		}

		IfoItems<IfoTask> IfoSummary3.Tasks
		{
			get { return Tasks; }
		}

		IfoItems<IfoOperator> IfoSummary3.Operators
		{
			get { return Operators; }
		}

		IfoItems<IfoMachine> IfoSummary3.Machines
		{
			get { return Machines; }
		}

		IfoItems<IfoComponent> IfoSummary3.Components
		{
			get { return Components; }
		}

		IfoItems<IfoSensor> IfoSummary3.Sensors
		{
			get { return Sensors; }
		}

		IfoRegions IfoSummary3.Regions
		{
			get { return _regions; }
		}
	}

	/// <summary>The summary loader: what a reader adds goes into its Summary.</summary>
	[ProgId("FODM.foSummaryLoader")]
	public class foSummaryLoader : IfoSummaryLoader3
	{
		private readonly foSummary _summary = new foSummary();
		private foMachine _lastMachine;

		/// <summary>The device loader that device-property updates are passed on to, if any.</summary>
		public foDeviceLoader DeviceLoader { get; set; }

		public IfoSummary3 Summary
		{
			get { return _summary; }
		}

		public void UpdateDeviceProperty(string sKey, string sValue)
		{
			IfoProperty oProperty = _summary.DeviceProperties[sKey];
			if (oProperty == null)
				_summary.DeviceProperties.Create(sKey, sKey, sValue);
			else
				oProperty.Value = sValue;
			if (DeviceLoader != null)
				DeviceLoader.UpdateDeviceProperty(sKey, sValue);
		}

		public IfoDomain AddDomain(string sKey, string sName, FODM_DomainTypes eType, string sParentKey, string sDescription)
		{
			return AddDomainEx(sKey, sName, eType, sParentKey, sDescription, "");
		}

		public IfoDomain AddDomainEx(string sKey, string sName, FODM_DomainTypes eType, string sParentKey, string sDescription, string sGUID)
		{
			if (_summary.Domains.Contains(sKey))
				return null;
			return _summary.Domains.Add(sKey, new foDomain(sKey, sName, eType, sParentKey, sDescription, sGUID));
		}

		public IfoCrop AddCrop(string sKey, string sName, string sDescription)
		{
			if (_summary.Crops.Contains(sKey))
				return null;
			return _summary.Crops.Add(sKey, new foCrop(sKey, sName, sDescription));
		}

		public void AddCommodityToCrop(string sCropKey, string sProductKey)
		{
			foCrop oCrop = _summary.Crops[sCropKey];
			if (oCrop != null && !oCrop.Commodities.Contains(sProductKey))
				oCrop.Commodities.Add(sProductKey);
		}

		public IfoProduct AddProductEx(string sKey, string sName, string sDescription, ImpsUOM oAppUOM,
			FODM_ProductTypes eType, FODM_ProductForms eForm, ImpsUOMValue oMixQuantity)
		{
			if (_summary.Products.Contains(sKey))
				return null;
			return _summary.Products.Add(sKey, new foProduct(sKey, sName, sDescription, oAppUOM, eType, eForm, oMixQuantity));
		}

		public IfoTask AddTask(string sKey, string sName, string sDescription)
		{
			if (_summary.Tasks.Contains(sKey))
				return null;
			return _summary.Tasks.Add(sKey, new foTask(sKey, sName, sDescription));
		}

		public IfoOperator AddOperator(string sKey, string sName, string sDescription)
		{
			if (_summary.Operators.Contains(sKey))
				return null;
			return _summary.Operators.Add(sKey, new foOperator(sKey, sName, sDescription));
		}

		/// <summary>Adds a machine; without a maximum width given, the machine's is 0 in the offset unit.</summary>
		public IfoMachine AddMachine(string sKey, string sName, string sDescription, bool bIsMachine, ImpsUOMValue oMaxWidth = null,
			ImpsUOM oOffsetUOM = null, double dLateral = 0, double dVertical = 0, double dInline = 0, double dWidth = 0)
		{
			if (_summary.Machines.Contains(sKey))
				return null;
			foMachine oMachine = new foMachine(sKey, sName, sDescription, bIsMachine, oMaxWidth ?? foUnits.Of(oOffsetUOM, 0),
				new foOffset(oOffsetUOM, dLateral, dInline, dVertical, dWidth));
			_lastMachine = oMachine;
			return _summary.Machines.Add(sKey, oMachine);
		}

		public IfoContainer AddContainer(IfoContainerParent oParent, string sCode, string sName, string sDescription, ImpsUOMValue oCapacity)
		{
			foMachine oMachine = oParent as foMachine;
			foContainer oParentContainer = oParent as foContainer;
			if (oParentContainer != null)
				oMachine = oParentContainer.Machine;
			if (oMachine == null)
				throw new ArgumentException("a container needs a machine or container of this summary as its parent");
			string sKey = ChildKey(oParentContainer != null ? oParentContainer.Key : oMachine.Key, sCode);
			if (_summary.Containers.Contains(sKey))
				return null;
			foContainer oContainer = new foContainer(oMachine, oParent, sKey, sCode, sName, sDescription, oCapacity);
			if (oParentContainer != null)
				oParentContainer.Containers.Add(sKey, oContainer);
			else
				oMachine.Containers.Add(sKey, oContainer);
			oMachine.AllContainers.Add(sKey, oContainer);
			return _summary.Containers.Add(sKey, oContainer);
		}

		public IfoComponent AddComponent(IfoComponentParent oParent, string sCode, string sName, string sDescription, ImpsUOM oOffsetUOM,
			double dLateral, double dWidth, double dInline, double dVertical, FODM_SourceModes eWidthSource, FODM_SourceModes eOffsetSource)
		{
			foPart oPart = oParent as foPart;
			if (oPart == null)
				throw new ArgumentException("a component needs a machine or component of this summary as its parent");
			foMachine oMachine = oPart as foMachine ?? oPart.Machine;
			string sKey = ChildKey(oPart.Key, sCode);
			if (_summary.Components.Contains(sKey))
				return null;
			foComponent oComponent = new foComponent(oMachine, oPart, sKey, sCode, sName, sDescription,
				new foOffset(oOffsetUOM, dLateral, dInline, dVertical, dWidth), eWidthSource, eOffsetSource);
			oPart.Components.Add(sKey, oComponent);
			oMachine.AllComponents.Add(sKey, oComponent);
			return _summary.Components.Add(sKey, oComponent);
		}

		public IfoSensor AddSensor(IfoComponent oComponent, string sCode, string sName, string sDescription, string sSensorType,
			ImpsUOMValue oUnit, bool bCalculated, bool bLogged, object oTag, IfoContainer oContainer)
		{
			return AddSensor((foComponent)oComponent, sCode, sName, sDescription, sSensorType, oUnit, null, (foContainer)oContainer);
		}

		public IfoSensor AddSlaveSensor(IfoComponent oComponent, string sCode, string sName, string sDescription, IfoSensor oMaster, IfoContainer oContainer)
		{
			foSensor oMasterSensor = (foSensor)oMaster;
			return AddSensor((foComponent)oComponent, sCode, sName, sDescription, oMasterSensor == null ? null : oMasterSensor.SensorType,
				oMasterSensor == null ? null : oMasterSensor.Unit, oMasterSensor, (foContainer)oContainer);
		}

		/// <summary>A sensor belongs to the machine of its component, else of its container, else to
		/// the machine added last.</summary>
		private IfoSensor AddSensor(foComponent oComponent, string sCode, string sName, string sDescription, string sSensorType,
			ImpsUOMValue oUnit, foSensor oMaster, foContainer oContainer)
		{
			foMachine oMachine = oComponent != null ? oComponent.Machine : oContainer != null ? oContainer.Machine : _lastMachine;
			if (oMachine == null)
				throw new ArgumentException("a sensor needs a machine in this summary");
			string sKey = ChildKey(oMachine.Key, sCode);
			if (_summary.Sensors.Contains(sKey))
				return null;
			foSensor oSensor = new foSensor(oMachine, oComponent, sKey, sCode, sName, sDescription, sSensorType, oUnit, oMaster, oContainer);
			if (oComponent != null)
				oComponent.Sensors.Add(sKey, oSensor);
			else
				oMachine.Sensors.Add(sKey, oSensor);
			oMachine.AllSensors.Add(sKey, oSensor);
			return _summary.Sensors.Add(sKey, oSensor);
		}

		/// <summary>Same key gives the same region back; a new key starts a region.</summary>
		public IfoRegionLoader GetRegion(string sKey, int nRegionType, IfoDomain oField, string sName)
		{
			foRegion oRegion = _summary.Regions[sKey];
			if (oRegion == null)
				oRegion = _summary.Regions.Add(sKey, new foRegion(sKey, sName, nRegionType, (foDomain)oField));
			return oRegion.Loader;
		}

		private static string ChildKey(string sParentKey, string sCode)
		{
			return sParentKey + "/" + (sCode ?? "").TrimStart('/');
		}
	}
}
