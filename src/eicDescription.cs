/*
 * Holds one registration entry (key, name, ProgID, context, data filter and role flags) as plain
 * read-write properties with no validation; eicDescriptions builds these entries and reads Key,
 * ProgID and Context from them to find and create objects.
 */
using System;
using System.Runtime.InteropServices;

using TorraNor.COM.FODM;

namespace TorraNor.FODDs.eicFOD
{
	public interface _eicDescription
	{
	}

	/// <summary>
	/// Summary description for eicDescription.
	/// Defines EIC Data Description module 
	/// </summary>	
	[Serializable]
	[Guid("97DC91E0-FD9F-4763-B4D2-ACCB436D8A59"),
	ClassInterface(ClassInterfaceType.AutoDispatch),
	ProgId("eicFOD.eicDescription")]
	public class eicDescription : IfoFODDDescription, IfoFODDDescription2, _eicDescription
	{
		/// <summary>
		/// Key, Context and Description start as empty strings, so entries that never set them,
		/// such as the publishers, report "" rather than null.
		/// </summary>
		private string m_sKey = "";
		private string _name = "EIC FODD";
		private string m_sContext = "";
		private string _progID = "eicFOD.eicDescription";
		private string _description = "";
		private bool _canConfigure;
		/// <summary>
		/// An unset filter or flag keeps its default: enum value zero or false.
		/// </summary>
		private FODM_DataFilters m_eDataFilter;
		private bool m_bIsFODD;
		private bool m_bIsPublisher;

		public eicDescription()
		{
		}

		public string Key
		{
			get { return m_sKey; }
			set { m_sKey = value; }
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

		// DataFilter of FODM_Yields suggests that the
		//  IfoFODD object instantiated is a yield converter
		public FODM_DataFilters DataFilter
		{
			get { return m_eDataFilter; }
			set { m_eDataFilter = value; }
		}

		public System.String ProgID
		{
			get {return _progID;}
			set {_progID=value;}
		}

		public System.String Context
		{
			get {return m_sContext;}
			set {m_sContext=value;}
		}
		public bool CanConfigure
		{
			get {return _canConfigure;}
			set {_canConfigure=value;}
		}

		// IfoFODDDescription2's properties
		public object IsFODD
		{
			get {return m_bIsFODD;}
			// The object-typed flags unbox on set, so a value that is not a boxed bool throws
			// InvalidCastException and null throws NullReferenceException; the getter returns a
			// boxed bool.
			set {m_bIsFODD=(bool)value;}
		}
		public object IsPublisher
		{
			get {return m_bIsPublisher;}
			set {m_bIsPublisher=(bool)value;}
		}
	}
}
