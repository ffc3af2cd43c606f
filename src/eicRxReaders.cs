/*
 * Collects prescription readers from a spatial catalog file and converts them as a batch.
 * ReadOneCatalog loads the catalog XML in a folder and hands each prescription layer node to
 * Create. Create builds an eicRxReader and keeps it only if no held reader has the same Key.
 * ConvertToShapefiles then walks the held readers in insertion order, reporting progress through
 * the optional Callback, which has to be set beforehand for any progress to be reported.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using TorraNor.COM.FODM;
using System.Diagnostics;

namespace TorraNor.FODDs.eicFOD
{
    public interface _eicRxReaders
    {
    }

    [Serializable, ProgId("eicFOD.eicRxReaders"),
    ClassInterface(ClassInterfaceType.AutoDispatch),
    Guid("2FEF09B0-604E-43B9-9FEC-A0D91378A242")]
    public class eicRxReaders : _eicRxReaders
    {
        private System.Collections.ArrayList _items = new System.Collections.ArrayList();
        private IfoCallBack _callback = null;
       
        public eicRxReaders()
        {
        }

        /// <summary>
        /// A string key is matched against each reader's Key and yields null when none match. Any
        /// other key is converted to an int and used as a zero-based position, so 1 gives the
        /// second reader added.
        /// </summary>
        private eicRxReader this[Object vKey]
        {
            get
            {
                if (Object.ReferenceEquals(vKey.GetType(), "xxx".GetType()))
                {
                    string sKey = vKey.ToString();
                    foreach (eicRxReader reader in _items)
                    {
                        if (reader.Key.Equals(sKey))
                        {
                            return reader;
                        }
                    }

                    // no match
                    return null;
                }
                return (eicRxReader) _items[Convert.ToInt32(vKey)];
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public int Count
        {
            get { return _items.Count; }
        }
        public IfoCallBack Callback
        {
            get { return _callback; }
            set { _callback = value; }
        }


        public int ReadOneCatalog(string eridFolder)
        {
            int iCount = 0;

            string filename = eridFolder + "\\ExportOnly.SpatialCatalog";

            if (File.Exists(filename))
            {
                using (StreamReader fileSC = new StreamReader(filename))
                {
                    XmlDocument dataSC = new XmlDocument();
                    dataSC.XmlResolver = null;
                    // Any load or reader-creation error ends the loop silently; readers already
                    // added stay, and their count is returned.
                    try
                    {
                        dataSC.Load(fileSC);
                        XmlNodeList nodesPL = dataSC.GetElementsByTagName("rcdscfld:PrescriptionLayer");
                        foreach (XmlNode prescription in nodesPL)
                        {
                            System.Diagnostics.Debug.WriteLine(prescription.InnerXml);
                            System.Diagnostics.Debug.WriteLine(prescription.OuterXml);
                            // A reader whose Key duplicates a held one is not counted, so three
                            // layers where two share a Key yield 2.
                            if (this.Create(eridFolder, prescription) != null)
                            {
                                iCount++;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return iCount;
        }

        public int ConvertToShapefiles()
        {
            int i = 0;
            // The range allows 100 steps per reader, so three readers give a range of 0 to 300.
            if (_callback != null) _callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, Count * 100);
            foreach (eicRxReader reader in _items)
            {
                // Each reader gets its zero-based position along with the shared callback, and i
                // ends equal to Count.
                reader.ConvertToShapefileWithProgress(reader.Folder, reader.Filename, _callback, i++);
            }
            if (_callback != null) _callback.EndProgress();

            return i;
        }

        internal eicRxReader Create(string eridFolder, XmlNode prescription)
        {
            eicRxReader reader = new eicRxReader(eridFolder, prescription);
            // The new reader's Key goes through the indexer; when it is a string this is the Key
            // search, so a match leaves the collection unchanged and returns null.
            if (this[reader.Key] == null)
            {
                _items.Add(reader);
                return reader;
            }
            else
            {
                return null;
            }
        }
    }
 }
