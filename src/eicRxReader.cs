using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using TorraNor.COM.FODM;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// One prescription layer of a field: an rcdscfld:PrescriptionLayer element of
    /// &lt;erid folder&gt;\ExportOnly.SpatialCatalog. The element's id attribute is the Key and its
    /// fileName attribute names the layer file in the erid folder. The layer file holds Cell
    /// elements, each with a rate attribute and a ring of Point elements (lat, lon).
    /// </summary>
    public class eicRxReader
    {
        private string _key = "";
        private string _folder = "";
        private string _filename = "";

        public eicRxReader(string eridFolder, XmlNode prescription)
        {
            _folder = eridFolder;
            _key = (string)Common.XML_ValueFromAttribute("id", prescription, "");
            _filename = (string)Common.XML_ValueFromAttribute("fileName", prescription, "");
        }

        /// <summary>
        /// The layer's id from the catalog; unique per layer.
        /// </summary>
        public string Key
        {
            get { return _key; }
        }

        /// <summary>
        /// The erid folder the catalog was read from.
        /// </summary>
        public string Folder
        {
            get { return _folder; }
        }

        /// <summary>
        /// The layer file's name, relative to Folder.
        /// </summary>
        public string Filename
        {
            get { return _filename; }
        }

        /// <summary>
        /// Reads the layer file &lt;folder&gt;\&lt;filename&gt; and writes its cells as a polygon
        /// shapefile (.shp, .shx and .dbf with the field RATE) in folder, named after the layer
        /// file. Progress runs from index*100 to index*100+100 on callback, which may be null.
        /// Returns false when the callback cancels (nothing is written then) or when reading or
        /// writing fails.
        /// </summary>
        public bool ConvertToShapefileWithProgress(string folder, string filename, IfoCallBack callback, int index)
        {
            double start = index * 100;

            try
            {
                XmlDocument layer = new XmlDocument();
                layer.XmlResolver = null;
                layer.Load(Path.Combine(folder, filename));

                XmlNodeList cells = layer.GetElementsByTagName("Cell");
                List<Polygon> polygons = new List<Polygon>();
                List<double> rates = new List<double>();
                int n = 0;
                foreach (XmlNode cell in cells)
                {
                    List<Coordinate> ring = new List<Coordinate>();
                    foreach (XmlNode point in cell.ChildNodes)
                    {
                        if (point.NodeType == XmlNodeType.Element && point.LocalName.Equals("Point"))
                        {
                            ring.Add(new Coordinate(ToDouble((string)Common.XML_ValueFromAttribute("lon", point, "")), ToDouble((string)Common.XML_ValueFromAttribute("lat", point, ""))));
                        }
                    }
                    // The ring may leave out its closing point.
                    if (ring.Count > 0 && !ring[0].Equals2D(ring[ring.Count - 1]))
                    {
                        ring.Add(ring[0].Copy());
                    }
                    polygons.Add(new Polygon(new LinearRing(ring.ToArray())));
                    rates.Add(ToDouble((string)Common.XML_ValueFromAttribute("rate", cell, "")));

                    // Reading takes the first 90 units of this layer's slice.
                    n++;
                    if (callback != null && !callback.Progress(start + 90.0 * n / cells.Count))
                    {
                        return false;
                    }
                }

                ShapefileWriterOptions options = new ShapefileWriterOptions(ShapeType.Polygon);
                DbfNumericDoubleField rateField = options.AddNumericDoubleField("RATE");
                string shpPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(filename) + ".shp");
                using (ShapefilePolygonWriter writer = new ShapefilePolygonWriter(shpPath, options))
                {
                    for (int i = 0; i < polygons.Count; i++)
                    {
                        writer.Geometry = polygons[i];
                        rateField.NumericValue = rates[i];
                        writer.Write();
                    }
                }

                if (callback != null) callback.Progress(start + 100);
                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                return false;
            }
        }

        private static double ToDouble(string value)
        {
            return Double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
