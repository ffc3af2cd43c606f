using System.Xml;
using System.Xml.XPath;

namespace TorraNor.FODDs.eicFOD
{
	static class NodeKeeper
	{
		/// <summary>
		/// XPath has no default namespace, so the root's default xmlns is registered as "ns".
		/// Prefixed declarations keep their own prefix, and only declarations on the root count.
		/// </summary>
		public static XmlNamespaceManager BuildNameSpaceManager( XmlDocument xmlDoc )
		{
			XmlNamespaceManager xnm = new XmlNamespaceManager( xmlDoc.NameTable );
			XmlNode root = xmlDoc.SelectSingleNode( "/*" );
			foreach ( XmlAttribute attr in root.Attributes )
			{
				if ( attr.Prefix == "xmlns" )
					xnm.AddNamespace( attr.LocalName, attr.Value );
				else if ( attr.LocalName == "xmlns" )
					xnm.AddNamespace( "ns", attr.Value );
			}

			return xnm;
		}

		/// <summary>
		/// Loads and parses the whole file on every call, and a missing file throws.
		/// </summary>
		public static bool LinesExist( string fileName )
		{
			return ReadLines( fileName ).Count > 0;
		}

		/// <summary>
		/// Returns the matching guidance line nodes
		/// </summary>
		/// <param name="fileName">File to read from</param>
		/// <returns>Found ABLine and CurvedTrackLine nodes returned as XmlNodeList.</returns>
		public static XmlNodeList ReadLines( string fileName )
		{
			//	Example: 
			//	<!--<ABLine xmlns="http://www.deere.com/EIC/RCD" uid="Uid_331" color="FF0000">
			//		<Start lat="80.95651572115231" lon="174.86557806092753"/>
			//		<End lat="81.09324661992445" lon="179.9123416743075"/>
			//	</ABLine>-->
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load( fileName );

			XmlNamespaceManager nsMgr = BuildNameSpaceManager( xmlDoc );

			// ABLine and CurvedTrackLine match in the default namespace or without one.
			// SpatialCatalog and SpatialItems must be in the default namespace.
			string xpathString = "/ns:SpatialCatalog/ns:SpatialItems/ABLine" +
				" | " +
				"/ns:SpatialCatalog/ns:SpatialItems/ns:ABLine" +
				" | " +
				"/ns:SpatialCatalog/ns:SpatialItems/CurvedTrackLine" +
				" | " +
				"/ns:SpatialCatalog/ns:SpatialItems/ns:CurvedTrackLine";

			XmlNodeList nodes = xmlDoc.SelectNodes( xpathString, nsMgr );

			return nodes;
		}

		/// <summary>
		/// Expects data that will be returned by ReadLines
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="lineNodes"></param>
		public static void WriteLines( string fileName, XmlNodeList lineNodes )
		{
			// Copies go to the front of SpatialItems in the given order, ahead of existing items.
			// Nothing is removed, so writing twice duplicates the lines. SpatialItems must exist.
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load( fileName );

			XmlNamespaceManager nsMgr = BuildNameSpaceManager( xmlDoc );

			XmlNode sItemsNode = xmlDoc.SelectSingleNode( "/ns:SpatialCatalog/ns:SpatialItems", nsMgr );
			XmlNode prevInsert = null;
			foreach ( XmlNode lineNode in lineNodes )
			{
				// A deep import is needed because the nodes belong to another document.
				XmlNode nextInsert = xmlDoc.ImportNode( lineNode, true );
				if ( prevInsert == null )
					sItemsNode.PrependChild( nextInsert );
				else
					sItemsNode.InsertAfter( nextInsert, prevInsert );

				prevInsert = nextInsert;
			}

			xmlDoc.Save( fileName );
		}
	}
}
