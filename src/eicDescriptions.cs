/*
 * Builds a fixed list of eleven registration entries (two publishers and nine FODDs for GS2 and
 * GS3 data) in the constructor and serves them to callers by key name or by position. Both
 * indexers and both Instantiate methods resolve entries through the private Item lookup. The
 * Instantiate methods then create the registered ProgID through CreateObject, cast the result and
 * copy the entry's Context onto it. The collection-level properties are simple stored values,
 * except Version, which is read from this assembly at call time.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;

using TorraNor.COM.FODM;


namespace TorraNor.FODDs.eicFOD
{
	public interface _eicDescriptions
	{
	}

	/// <summary>
	/// eicFOD Data Description Module for registering eicFOD defined FODDs and Publishers with 
	/// FODM
	/// </summary>
	[Serializable]
	[Guid("0D16F854-8E83-4677-A495-F9E055EECC42"), ClassInterface(ClassInterfaceType.AutoDispatch),
	ProgId("eicFOD.eicDescriptions")]
	public class eicDescriptions : IfoFODDDescriptions, IfoFODDDescriptions2, _eicDescriptions
	{
		/// <summary>
		/// Entries stay in insertion order, so a zero-based position is the numeric key Item
		/// accepts. Item casts every element to eicDescription, so an IfoFODDDescription of another
		/// class added through Add makes a lookup throw InvalidCastException once that element is
		/// reached.
		/// </summary>
		private ArrayList _items = new ArrayList();
		private string _progID = "eicFOD.eicDescriptions"; 
		private string _name = "Deere GS2 and GS3";	
		private string _language = "EN";
		private string _description = "Deere GS2 and GS3 Data";
		private bool _canAbout = false; 
		private bool _canConfigure = false; 
		private object _isInitialized = false;


		public eicDescriptions()
		{
			eicDescription oDescription = new eicDescription();

			// Deere GS2 publisher
			oDescription.Key             = "GS2Publisher";
			// Publisher entries never set Context, Description or CanConfigure, so
			// InstantiatePublisher hands the new publisher an empty context.
			oDescription.ProgID          = "eicFOD.eicWriter";
			oDescription.Name            = "Deere GS2 Publisher";
			oDescription.IsPublisher     = true;
			oDescription.IsFODD          = false;
			oDescription.DataFilter      = FODM_DataFilters.FODM_Boundaries;
			_items.Add(oDescription);

			// Deere GS2 Grain yield FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS2GrainYield";
			oDescription.ProgID       = "eicFOD.eicYield";
			oDescription.Name         = "Deere GS2 Grain Yield";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Yields | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Grain yield data from GS2 files";
			oDescription.Context      = "Grain";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS2 Cotton yield FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS2CottonYield";
			// The three GS2 yield keys share one ProgID, so once an object is created the Context
			// copied from the entry is the only value that sets them apart.
			oDescription.ProgID       = "eicFOD.eicYield";
			oDescription.Name         = "Deere GS2 Cotton Yield";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Yields | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Cotton yield data from GS2 files";
			oDescription.Context      = "Cotton";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS2 Forage yield FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS2ForageYield";
			oDescription.ProgID       = "eicFOD.eicYield";
			oDescription.Name         = "Deere GS2 Forage Yield";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Yields | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Forage yield data from GS2 files";
			oDescription.Context      = "Forage";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS2 Application FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS2App";
			oDescription.ProgID       = "eicFOD.eicApp";
			oDescription.Name         = "Deere GS2 Application";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Applications | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Application data from GS2 files";
			oDescription.Context      = "";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS2 Setup Reader FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS2SetupReader";
			oDescription.ProgID       = "eicFOD.eicMachineReader";
			oDescription.Name         = "Deere GS2 Setup Reader";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Boundaries;
			oDescription.Description  = "Setup data from GS2 files";
			oDescription.Context      = "";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS3 publisher
			oDescription              = new eicDescription();
			// Order sets the numeric keys: GS2 entries take indexes 0 to 5 and GS3Publisher lands
			// at 6, so Item(6) returns it and Item(7) returns GS3GrainYield.
			oDescription.Key          = "GS3Publisher";
			oDescription.ProgID       = "eicFOD.eicGS3Writer";
			oDescription.Name         = "Deere GS3 Publisher";
			oDescription.IsPublisher  = true;
			oDescription.IsFODD       = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Boundaries;
			_items.Add(oDescription);

			// Deere GS3 Grain yield FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS3GrainYield";
			oDescription.ProgID       = "eicFOD.eicGS3Yield";
			oDescription.Name         = "Deere GS3 Grain Yield";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Yields | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Grain yield data from GS3 files";
			oDescription.Context      = "Grain";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS3 Cotton yield FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS3CottonYield";
			oDescription.ProgID       = "eicFOD.eicGS3Yield";
			oDescription.Name         = "Deere GS3 Cotton Yield";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Yields | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Cotton yield data from GS3 files";
			oDescription.Context      = "Cotton";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS3 Forage yield FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS3ForageYield";
			oDescription.ProgID       = "eicFOD.eicGS3Yield";
			oDescription.Name         = "Deere GS3 Forage Yield";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Yields | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Forage yield data from GS3 files";
			oDescription.Context      = "Forage";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);

			// Deere GS3 Application FODD
			oDescription              = new eicDescription();
			oDescription.Key          = "GS3App";
			oDescription.ProgID       = "eicFOD.eicGS3App";
			oDescription.Name         = "Deere GS3 Application";
			oDescription.CanConfigure = false;
			oDescription.DataFilter   = FODM_DataFilters.FODM_Applications | FODM_DataFilters.FODM_SingleField;
			oDescription.Description  = "Application data from GS3 files";
			oDescription.Context      = "";
			oDescription.IsFODD       = true;
			oDescription.IsPublisher  = false;
			_items.Add(oDescription);
		}
		
		// IfoFODDDescriptions and IfoFODDDescriptions2 both expose an indexer,
		//   so each is implemented explicitly and both use Item.
		IfoFODDDescription IfoFODDDescriptions.this[object vKey]
		{
			get { return this.Item(vKey); }
		}
		IfoFODDDescription2 IfoFODDDescriptions2.this[object vKey]
		{
			get { return this.Item(vKey); }
		}
		private eicDescription Item(object vKey)
		{
			// Only an exact System.String takes the name path. The string "3" therefore searches
			// for a Key of "3" and returns null, while a boxed int 3 returns the GS2 Application
			// entry. A double 2.5 goes through Convert.ToInt32, which rounds half to even, and
			// gives index 2 (GS2CottonYield). A null key throws NullReferenceException at GetType.
			if (object.ReferenceEquals(vKey.GetType(), "xxx".GetType()))
			{
				string sKey = vKey.ToString();
				foreach (eicDescription oDesc in this._items)
				{
					// The comparison is case-sensitive and ordinal and returns the first match, so
					// "gs2app" finds nothing, and of two entries with the same Key only the
					// earlier is reachable by name.
					if (oDesc.Key.Equals(sKey))
						return oDesc;
				}
				// An unknown name gives null, but an index outside 0 to Count-1 makes ArrayList
				// throw ArgumentOutOfRangeException, so callers face two different failure modes.
				return null;
			}
			else
				return (eicDescription)_items[Convert.ToInt32(vKey)];
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			// This is the ArrayList's own enumerator, so calling Add while enumerating makes the
			// next MoveNext throw InvalidOperationException.
			return this._items.GetEnumerator();
		}

		public int Count
		{
			get{return _items.Count;}
		}

		public bool Add(IfoFODDDescription oItem)
		{
			// No duplicate or type check is made and the result is always true; the new item gets
			// index Count-1.
			_items.Add(oItem);
			return true;
		}
		public System.String ProgID
		{
			get {return _progID;}
			set {_progID=value;}
		}

		public System.String Version
		{
			get 
			{
				System.Reflection.Assembly objExecutingAssembly;
				System.Reflection.AssemblyName an;
				System.Version engineVersion;
				objExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				an = objExecutingAssembly.GetName();
				engineVersion = an.Version;
				return engineVersion.ToString();
			}
			set {}
		}

		public System.String Name
		{
			get {return _name;}
			set {_name=value;}
		}

		public System.String Description
		{
			get {return _description;}
			set {_description=value;}
		}

		public System.String Language
		{
			get {return _language;}
			set {_language=value;}
		}

		public bool CanAbout
		{
			get {return _canAbout;}
			set {_canAbout=value;}
		}

		public bool About()
		{
			// Returns false, matching CanAbout's initial false.
			return false;
		}

		public bool CanConfigure
		{
			get {return _canConfigure;}
			set {_canConfigure=value;}
		}

		public bool Configure(string sKey)
		{
			// Ignores sKey and returns false, matching CanConfigure's initial false.
			return false;
		}

		public object IsInitialized
		{
			get {return this._isInitialized;}
			set {this._isInitialized = true;}
		}

		public bool Initialize()
		{
			// Reports success without changing IsInitialized or any other state.
			return true;
		}

		/// <summary>
		///  Instantiates an FODM Publisher Object.
		/// </summary>
		/// <param name="vKey"></param>
		/// <returns></returns>
		public IfoPublisher InstantiatePublisher(object vKey)
		{
			// Nothing here is caught: a bad index, a failed creation or an object that is not an
			// IfoPublisher throws to the caller, and only an unknown string key returns null.
			eicDescription desc = this.Item(vKey);
			if (desc != null)
			{
				IfoPublisher oPubl = (IfoPublisher)this.CreateObject(desc.ProgID);
				oPubl.Context = desc.Context;
				return oPubl;
			}
			return null;
		}

		/// <summary>
		/// Instantiates an IfoFODD object
		/// </summary>
		/// <param name="vKey"></param>
		/// <returns></returns>
		public IfoFODD InstantiateFODD(object vKey)
		{
			IfoFODD oFODD = null;
			try
			{
				// Unlike InstantiatePublisher, every exception is caught and turned into null. For
				// example, 11 is past the last index, so the ArgumentOutOfRangeException is caught
				// and null is returned, while "GS3CottonYield" creates eicFOD.eicGS3Yield with
				// Context "Cotton".
				eicDescription oDesc = this.Item(vKey);
				if (oDesc != null)
				{
					oFODD = (IfoFODD)this.CreateObject(oDesc.ProgID);
					// If setting Context throws, null is returned, not the object without its context.
					oFODD.Context = oDesc.Context;
				}
			}
			catch(Exception e)
			{
				// Debug.WriteLine is compiled only into DEBUG builds, so release builds return
				// null without any trace.
				System.Diagnostics.Debug.WriteLine(e.Message);
				oFODD = null;
			}
			return oFODD;
		}
		/// <summary>
		/// Both Instantiate methods create through this single point and cast the returned object
		/// themselves.
		/// </summary>
		private object CreateObject(string ProgID)
		{
			// The same creation as Common.CreateObject: an unknown ProgID gives a null Type, which
			// makes CreateInstance throw ArgumentNullException.
			return Common.CreateObject(ProgID);
		}
	}
}
