/*
 * Holds shared helpers for the import classes: late-bound object creation, checks on a log file's
 * path or contents to tell grain harvest from cotton harvest, and small XML readers.
 * XML_ValueFromElement and XML_ValueFromAttribute find a child or attribute by local name and
 * convert its text to the runtime type of the default passed in. When nothing matches, they return
 * that default. BrandSourceNodeFixUp loads a setup document and uses NodeKeeper's namespace
 * manager to reach each log block's Brand and Field. It copies a missing sourceNode attribute from
 * Field to Brand and saves only if something changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace TorraNor.FODDs.eicFOD
{
	public static class Common
	{
		/// <summary>
		/// Late-bound creation. Where GetTypeFromProgID gives no type (Mono has no COM registry and
		/// throws), the class whose ProgId attribute matches among the loaded and referenced
		/// assemblies is taken. For an unknown ProgID the type is null and CreateInstance throws
		/// ArgumentNullException.
		/// </summary>
		public static object CreateObject( string ProgID )
		{
			//Build a Type object from the ProgID and create the object from it
			Type type	= null;
			// Only NotImplementedException is swallowed, so any other failure of the ProgID lookup
			// propagates to the caller.
			try { type	= Type.GetTypeFromProgID( ProgID ); } catch ( NotImplementedException ) { }
			if ( type == null )
				type	= FindProgIdType( ProgID );
			object o	= Activator.CreateInstance( type );

			return o;
		}

		private static Type FindProgIdType( string ProgID )
		{
			// Referenced assemblies are loaded first so their types show up in the domain's
			// assembly list below. An assembly that fails to load is just not searched.
			foreach ( System.Reflection.AssemblyName name in System.Reflection.Assembly.GetExecutingAssembly().GetReferencedAssemblies() )
			{
				try { System.Reflection.Assembly.Load( name ); } catch ( Exception ) { }
			}
			foreach ( System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
			{
				Type[]	types;
				// When some types fail to load, the exception still carries the loaded ones, with
				// null entries for the failures, which the loop skips.
				try { types = assembly.GetTypes(); } catch ( System.Reflection.ReflectionTypeLoadException e ) { types = e.Types; }
				foreach ( Type t in types )
				{
					if ( t == null )
						continue;
					object[]	attributes	= t.GetCustomAttributes( typeof( System.Runtime.InteropServices.ProgIdAttribute ), false );
					// The compare is exact and case-sensitive, and the first match across all
					// assemblies wins.
					if ( attributes.Length > 0 && ( (System.Runtime.InteropServices.ProgIdAttribute)attributes[0] ).Value == ProgID )
						return t;
				}
			}
			return null;
		}

		public static bool IsLogFileHarvest( string logFile )
		{
			return IsLogFileGrainHarvest( logFile ) || IsLogFileCottonHarvest( logFile );
		}

		public static bool IsLogFileGrainHarvest( string logFile )
		{
			// Decided by the path text alone, case-sensitive, without opening the file; a folder
			// name containing the marker also counts.
			if ( logFile.Contains("CombineHarvest") )
				return true;
			else
				return false;
		}

		public static bool IsLogFileCottonHarvest( string logFile )
		{
			// A missing file gives false rather than an exception. Otherwise the whole file is
			// read into memory, and both markers must appear somewhere in it, in any order.
			if ( File.Exists( logFile ) )
			{
				string		logFileContents		= File.ReadAllText( logFile );

				if ( logFileContents.Contains("dtiHarvest") )
					return logFileContents.Contains("dtiCotton");
				else
					return false;
			}
			else
			{
				return false;
			}
		}

		public static XmlNode XML_SearchForChild( string tag, XmlNode xmlNode )
		{
			try
			{
				// Only direct children are checked. The first whose local name equals tag,
				// ignoring any prefix, is returned, and null if the loop runs past the last one.
				XmlNode		rtnNode		= xmlNode.FirstChild;

				for(; rtnNode != null; rtnNode = rtnNode.NextSibling )
				{
					if ( rtnNode.LocalName.Equals( tag ) )
					{
						break;
					}
				}

				return rtnNode;
			}
			catch( Exception e )
			{
				// A null xmlNode also lands here, so callers get null just as for no match.
				Debug.WriteLine( e.Message );
				return null;
			}
		}

		
		public static object XML_ValueFromElement( string tag, XmlNode xmlNode, object defaultValue )
		{
			
			System.Globalization.NumberFormatInfo nfi	= System.Globalization.NumberFormatInfo.InvariantInfo;

			object		o		= null;
			XmlNode		xmlChild	= XML_SearchForChild( tag, xmlNode );

			if ( xmlChild != null )
			{
				// If the element's first child has children of its own, its markup is kept as is;
				// otherwise its text is used. For example, <Name>Field 1</Name> gives "Field 1".
				if ( xmlChild.FirstChild.HasChildNodes )
				{
					o = xmlChild.FirstChild.InnerXml;
				}
				else
				{
					o = xmlChild.FirstChild.InnerText;
				}

				// A null default skips conversion, and the raw string is returned.
				if ( defaultValue != null )
				{
					switch( defaultValue.GetType().FullName )
					{
						case "System.String":
							o = Convert.ToString(o);
							break;
						case "System.Double":
							// Numbers parse with the invariant culture, so "1.5" reads as 1.5 on
							// any locale; DateTime and Boolean use Convert's default rules.
							o = Convert.ToDouble(o,nfi);
							break;
						case "System.Int16":
							o = Convert.ToInt16(o,nfi);
							break;
						case "System.Int32":
							o = Convert.ToInt32(o,nfi);
							break;
						case "System.DateTime":
							o = Convert.ToDateTime(o);
							break;
						case "System.Boolean":
							o = Convert.ToBoolean(o);
							break;

						// Any other default type, such as a float, yields a string rather than the
						// default's own type.
						default:
							o = Convert.ToString(o);
							break;
					}
				}

				return o;
			}
			else
			{
				return defaultValue;
			}
		}

		//The defaultValue passed in will determine the type of the return value
		public static object XML_ValueFromAttribute( string attrName, XmlNode xmlNode, object defaultValue )
		{
			
			System.Globalization.NumberFormatInfo nfi	= System.Globalization.NumberFormatInfo.InvariantInfo;

			object		o		= null;
			XmlNode		attr	= null;

			try
			{
				// The first attribute whose local name matches ends the search, so a prefixed
				// attribute matches too.
				foreach(XmlAttribute a in xmlNode.Attributes)
				{
					if ( a.LocalName.Equals( attrName ) )
					{
						attr = a;
						break;
					}
				}
			}
			catch( Exception e )
			{
				Debug.WriteLine( e.Message );
				return null;
			}

			if ( attr != null )
			{
				o = attr.FirstChild.Value;

				// Same conversion table as XML_ValueFromElement, plus Guid: a Guid default turns
				// the attribute text into a Guid.
				switch( defaultValue.GetType().FullName )
				{
					case "System.String":
						o = Convert.ToString(o);
						break;
					case "System.Double":
						o = Convert.ToDouble(o,nfi);
						break;
					case "System.Int16":
						o = Convert.ToInt16(o,nfi);
						break;
					case "System.Int32":
						o = Convert.ToInt32(o,nfi);
						break;
					case "System.DateTime":
						o = Convert.ToDateTime(o);
						break;
					case "System.Boolean":
						o = Convert.ToBoolean(o);
						break;
					case "System.Guid":
						o = new Guid( o.ToString() );
						break;

					default:
						o = Convert.ToString(o);
						break;
				}
			}
			else
			{
				o = defaultValue;
			}

			return o;
		}

		//whether it is Gs2 or Gs3 we need to synch the sourceNode
		//of the Brand and Field RCD sections
		public static void BrandSourceNodeFixUp( string fdlFilename )
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load( fdlFilename );

				// The root's default namespace is registered under the prefix ns, which the XPath
				// below relies on. The rcdsetup prefix must be declared on the root element.
				XmlNamespaceManager nsMgr = NodeKeeper.BuildNameSpaceManager( doc );
				XmlNodeList nLogBlocks = doc.GetElementsByTagName( "RCDLogBlock" );

				System.Diagnostics.Trace.WriteLine( "Number of RCDLogBlock nodes: " + nLogBlocks.Count );

				bool changed = false;
				foreach ( XmlNode nLogBlock in nLogBlocks )
				{
					XmlNode nSetup = nLogBlock.SelectSingleNode( "ns:ConfigBlock/ns:Setup", nsMgr );

					if ( nSetup != null )
					{
			 			XmlNode nBrand = nSetup.SelectSingleNode( "rcdsetup:Brand", nsMgr );
					
						if ( nBrand != null )
						{
							// An empty-string default makes the helper return a string, and a
							// missing attribute gives "", so both count as having no sourceNode.
							string	sourceNode		= (string)XML_ValueFromAttribute( "sourceNode", nBrand, "" );
							if ( sourceNode.Length == 0 )
							{
								// A setup with no Field has nothing to copy and is left as it is.
								XmlNode	nField = nSetup.SelectSingleNode( "rcdsetup:Field", nsMgr );
					
								//---  Search all the attributes for the Field to see if the sourceNode attribute is there ---
								if ( nField != null )
								foreach ( XmlAttribute attr in nField.Attributes )
								{
									if ( attr.LocalName.Equals( "sourceNode" ) )
									{
										// A clone is appended because an attribute already owned
										// by Field cannot be attached to Brand; Field keeps its
										// own.
										XmlAttribute	attrClone		= (XmlAttribute)attr.Clone();

										nBrand.Attributes.Append( attrClone );

										changed = true;
										break;
									}
								}
							}
						}
					}
				}

				// The file is rewritten only when at least one Brand gained the attribute.
				if ( changed )
					doc.Save( fdlFilename );
			}
			catch( Exception e )
			{
				// Errors from loading, XPath or saving end the fix-up with only a debug message,
				// and in-memory changes made before the error are not saved.
				Debug.WriteLine( e.Message );
			}
		}
	}
}
