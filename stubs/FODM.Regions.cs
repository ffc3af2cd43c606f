// Stand-in for the host program's (TorraNor.COM.FODM) regions: what the summary loader's
// GetRegion gives a reader. A region keeps its machine, product, operator, container, component
// and sensor uses, its user properties, time extent and the sites added to it; each site keeps
// the sensor-use values and the engaged component uses current at the next Update(). It
// records; it holds no farm logic.
//
// Keys: a use is found under the key of what it uses (machine, product, operator, container,
// component or sensor key, see FODM.Summary.cs), or by its 1-based position. AddMachineUse adds
// the machine's component, container and sensor uses in the order the machine's parts were
// added, so SensorUses[1] is the machine's first sensor.
using System;
using System.Collections.Generic;
using TorraNor.COM.UOM;

namespace TorraNor.COM.FODM
{
	public class foMachineUse : IfoMachineUse
	{
		public foMachineUse(foMachine oMachine, IfoMachineUse oParent, string sKey, bool bPrimary)
		{
			Machine = oMachine;
			Parent = oParent;
			Key = sKey;
			Primary = bPrimary;
		}

		public foMachine Machine { get; private set; }
		public IfoMachineUse Parent { get; private set; }
		public string Key { get; private set; }
		public bool Primary { get; private set; }
	}

	public class foComponentUse : IfoComponentUse
	{
		public foComponentUse(foComponent oComponent)
		{
			Component = oComponent;
			Engaged = true;
		}

		public string Key
		{
			get { return Component.Key; }
		}

		public foComponent Component { get; private set; }

		/// <summary>Engaged until SetComponentUseEngaged says otherwise.</summary>
		public bool Engaged { get; set; }
	}

	public class foSensorUse : IfoSensorUse3
	{
		public foSensorUse(foSensor oSensor, foComponentUse oComponentUse)
		{
			Sensor = oSensor;
			ComponentUse = oComponentUse;
			Value = foUnits.Like(oSensor.Unit);
		}

		public string Key
		{
			get { return Sensor.Key; }
		}

		public foSensor Sensor { get; private set; }
		public foComponentUse ComponentUse { get; private set; }

		/// <summary>The current value, in the sensor's unit; the reader loads it before each site.</summary>
		public ImpsUOMValue Value { get; private set; }

		IfoSensor IfoSensorUse3.Sensor
		{
			get { return Sensor; }
		}

		IfoComponentUse IfoSensorUse3.ComponentUse
		{
			get { return ComponentUse; }
		}
	}

	public class foContainerUse : IfoContainerUse
	{
		public foContainerUse(foContainer oContainer)
		{
			Container = oContainer;
			SensorUses = new foItems<foSensorUse>();
		}

		public string Key
		{
			get { return Container.Key; }
		}

		public foContainer Container { get; private set; }

		/// <summary>The uses of the sensors that feed this container.</summary>
		public foItems<foSensorUse> SensorUses { get; private set; }

		IfoContainer IfoContainerUse.Container
		{
			get { return Container; }
		}

		IfoItems<IfoSensorUse> IfoContainerUse.SensorUses
		{
			get { return SensorUses; }
		}
	}

	public class foProductUse : IfoProductUse
	{
		public foProductUse(foProduct oProduct)
		{
			Product = oProduct;
		}

		public foProduct Product { get; private set; }
	}

	public class foContainerProductUse : IfoContainerProductUse
	{
		public foContainerProductUse(foProductUse oProductUse, foContainerUse oContainerUse, double dFactor)
		{
			ProductUse = oProductUse;
			ContainerUse = oContainerUse;
			Factor = dFactor;
		}

		public foProductUse ProductUse { get; private set; }
		public foContainerUse ContainerUse { get; private set; }
		public double Factor { get; private set; }
	}

	public class foOperatorUse : IfoOperatorUse
	{
		public foOperatorUse(foOperator oOperator, ImpsUOMValue oAllocation)
		{
			Operator = oOperator;
			Allocation = oAllocation;
		}

		public foOperator Operator { get; private set; }
		public ImpsUOMValue Allocation { get; private set; }
	}

	/// <summary>One logged point of a region.</summary>
	public class foSite : IfoSite
	{
		/// <summary>X, Y, seconds since 1 Jan 1970, state, recording and heading as added;
		/// Values are the four unit values' numbers (NaN for none).</summary>
		public double X;
		public double Y;
		public double Time;
		public FODM_MappableStates State;
		public bool Recording;
		public short Heading;
		public double[] Values;
		/// <summary>The units of the four values.</summary>
		public MPS_UOM_Units[] Units;
		/// <summary>Each sensor use's value, in the order of the region's SensorUses.</summary>
		public double[] SensorValues;
		/// <summary>Whether each component use was engaged, in the order of the region's ComponentUses.</summary>
		public bool[] Engaged;

		double IfoSite.X
		{
			get { return X; }
		}

		double IfoSite.Y
		{
			get { return Y; }
		}

		double[] IfoSite.SensorValues
		{
			get { return SensorValues; }
		}

		FODM_MappableStates IfoSite.State
		{
			get { return State; }
		}
	}

	public class foExtent : IfoExtent
	{
		private readonly foRegion _region;

		public foExtent(foRegion oRegion)
		{
			_region = oRegion;
		}

		public DateTime? Start { get; private set; }
		public DateTime? End { get; private set; }

		public void AddTime(DateTime dtTime)
		{
			if (Start == null || dtTime < Start)
				Start = dtTime;
			if (End == null || dtTime > End)
				End = dtTime;
		}

		/// <summary>Rebuilds the time extent from the region's sites (left as it is without sites).</summary>
		public void ResetTime()
		{
			if (_region.Sites.Count == 0)
				return;
			Start = null;
			End = null;
			DateTime dtBase = new DateTime(1970, 1, 1);
			foreach (foSite oSite in _region.Sites)
				AddTime(dtBase.AddSeconds(oSite.Time));
		}
	}

	public class foRegion : IfoRegion
	{
		private readonly foProperties _userProperties = new foProperties();

		public foRegion(string sKey, string sName, int nRegionType, foDomain oField)
		{
			Key = sKey;
			Name = sName;
			RegionType = nRegionType;
			Field = oField;
			Extent = new foExtent(this);
			MachineUses = new foItems<foMachineUse>();
			OperatorUses = new foItems<foOperatorUse>();
			SensorUses = new foItems<foSensorUse>();
			ComponentUses = new foItems<foComponentUse>();
			ContainerUses = new foItems<foContainerUse>();
			ProductUses = new foItems<foProductUse>();
			ContainerProductUses = new List<foContainerProductUse>();
			Sites = new List<foSite>();
			Loader = new foRegionLoader(this);
		}

		public string Key { get; private set; }
		public string Name { get; private set; }
		public int RegionType { get; private set; }
		public foDomain Field { get; private set; }
		public string Notes { get; set; }
		public foExtent Extent { get; private set; }

		public IfoProperties UserProperties
		{
			get { return _userProperties; }
		}

		public foItems<foMachineUse> MachineUses { get; private set; }
		public foItems<foOperatorUse> OperatorUses { get; private set; }
		public foItems<foSensorUse> SensorUses { get; private set; }
		public foItems<foComponentUse> ComponentUses { get; private set; }
		public foItems<foContainerUse> ContainerUses { get; private set; }
		public foItems<foProductUse> ProductUses { get; private set; }
		public List<foContainerProductUse> ContainerProductUses { get; private set; }
		public List<foSite> Sites { get; private set; }
		public foRegionLoader Loader { get; private set; }

		IfoExtent IfoRegion.Extent
		{
			get { return Extent; }
		}

		IfoDomain IfoRegion.Field
		{
			get { return Field; }
		}

		IEnumerable<IfoSite> IfoRegion.Sites
		{
			get { return Sites; }
		}

		IfoItems<IfoMachineUse> IfoRegion.MachineUses
		{
			get { return MachineUses; }
		}

		IfoItems<IfoOperatorUse> IfoRegion.OperatorUses
		{
			get { return OperatorUses; }
		}

		IfoItems<IfoSensorUse> IfoRegion.SensorUses
		{
			get { return SensorUses; }
		}

		IfoItems<IfoContainerUse> IfoRegion.ContainerUses
		{
			get { return ContainerUses; }
		}

		IfoItems<IfoProductUse> IfoRegion.ProductUses
		{
			get { return ProductUses; }
		}
	}

	public class foRegions : foItems<foRegion>, IfoRegions
	{
		IfoRegion IfoItems<IfoRegion>.this[object vKey]
		{
			get { return this[vKey]; }
		}

		IEnumerator<IfoRegion> IEnumerable<IfoRegion>.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>What a reader fills a region through. A use added again gives the existing one.</summary>
	public class foRegionLoader : IfoRegionLoader
	{
		private readonly foRegion _region;
		private int _pending;

		public foRegionLoader(foRegion oRegion)
		{
			_region = oRegion;
		}

		public IfoRegion Region
		{
			get { return _region; }
		}

		public IfoMachineUse AddMachineUse(IfoMachine oMachine, IfoMachineUse oParent, string sKey, bool bPrimary)
		{
			foMachine oFoMachine = (foMachine)oMachine;
			if (oFoMachine == null)
				return null;
			foMachineUse oUse = _region.MachineUses[oFoMachine.Key];
			if (oUse != null)
				return oUse;
			oUse = _region.MachineUses.Add(oFoMachine.Key, new foMachineUse(oFoMachine, oParent, sKey, bPrimary));
			foreach (foComponent oComponent in oFoMachine.AllComponents)
			{
				if (!_region.ComponentUses.Contains(oComponent.Key))
					_region.ComponentUses.Add(oComponent.Key, new foComponentUse(oComponent));
			}
			foreach (foContainer oContainer in oFoMachine.AllContainers)
			{
				if (!_region.ContainerUses.Contains(oContainer.Key))
					_region.ContainerUses.Add(oContainer.Key, new foContainerUse(oContainer));
			}
			foreach (foSensor oSensor in oFoMachine.AllSensors)
			{
				if (_region.SensorUses.Contains(oSensor.Key))
					continue;
				foComponentUse oComponentUse = oSensor.Component == null ? null : _region.ComponentUses[oSensor.Component.Key];
				foSensorUse oSensorUse = _region.SensorUses.Add(oSensor.Key, new foSensorUse(oSensor, oComponentUse));
				if (oSensor.Container != null)
					_region.ContainerUses[oSensor.Container.Key].SensorUses.Add(oSensor.Key, oSensorUse);
			}
			return oUse;
		}

		public IfoProductUse AddProductUse(IfoProduct oProduct)
		{
			foProduct oFoProduct = (foProduct)oProduct;
			string sKey = oFoProduct == null ? null : oFoProduct.Key;
			foProductUse oUse = _region.ProductUses[sKey];
			if (oUse != null)
				return oUse;
			return _region.ProductUses.Add(sKey, new foProductUse(oFoProduct));
		}

		public IfoContainerProductUse LinkProductToContainer(IfoProductUse oProductUse, IfoContainerUse oContainerUse, double dFactor)
		{
			foContainerProductUse oLink = new foContainerProductUse((foProductUse)oProductUse, (foContainerUse)oContainerUse, dFactor);
			_region.ContainerProductUses.Add(oLink);
			return oLink;
		}

		public void AddOperatorUse(IfoOperator oOperator, ImpsUOMValue oAllocation)
		{
			foOperator oFoOperator = (foOperator)oOperator;
			string sKey = oFoOperator == null ? null : oFoOperator.Key;
			if (sKey == null || !_region.OperatorUses.Contains(sKey))
				_region.OperatorUses.Add(sKey, new foOperatorUse(oFoOperator, oAllocation));
		}

		public void SetComponentUseEngaged(string sComponentUseKey, bool bEngaged)
		{
			foComponentUse oUse = _region.ComponentUses[sComponentUseKey];
			if (oUse != null)
				oUse.Engaged = bEngaged;
		}

		public void AddFCDSite(double dX, double dY, double dTime, FODM_MappableStates eState, bool bRecording, short nHeading,
			ImpsUOMValue oValue1, ImpsUOMValue oValue2, ImpsUOMValue oValue3, ImpsUOMValue oValue4)
		{
			foSite oSite = new foSite();
			oSite.X = dX;
			oSite.Y = dY;
			oSite.Time = dTime;
			oSite.State = eState;
			oSite.Recording = bRecording;
			oSite.Heading = nHeading;
			oSite.Values = new double[] { Number(oValue1), Number(oValue2), Number(oValue3), Number(oValue4) };
			oSite.Units = new MPS_UOM_Units[] { Unit(oValue1), Unit(oValue2), Unit(oValue3), Unit(oValue4) };
			Snapshot(oSite);
			_region.Sites.Add(oSite);
		}

		/// <summary>The sites added since the last Update take the sensor-use values and engaged
		/// component uses current now.</summary>
		public void Update()
		{
			for (int i = _pending; i < _region.Sites.Count; i++)
				Snapshot(_region.Sites[i]);
			_pending = _region.Sites.Count;
		}

		private void Snapshot(foSite oSite)
		{
			oSite.SensorValues = new double[_region.SensorUses.Count];
			for (int i = 0; i < oSite.SensorValues.Length; i++)
				oSite.SensorValues[i] = Number(_region.SensorUses[i + 1].Value);
			oSite.Engaged = new bool[_region.ComponentUses.Count];
			for (int i = 0; i < oSite.Engaged.Length; i++)
				oSite.Engaged[i] = _region.ComponentUses[i + 1].Engaged;
		}

		private static double Number(ImpsUOMValue oValue)
		{
			return oValue == null ? double.NaN : oValue.Value;
		}

		private static MPS_UOM_Units Unit(ImpsUOMValue oValue)
		{
			return oValue == null ? MPS_UOM_Units.uomNone : oValue.Unit;
		}
	}
}
