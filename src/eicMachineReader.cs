/*
 * Reads a field-device card's setup and spatial data for a host that loads this class through COM
 * and the IfoFODD interface. ValidateFolder accepts a folder holding RCD\setup.fds. ReadFiles and
 * ReadSetupFile pass each setup XML to ReadSetupIntoLoader, which fills a summary loader with
 * crops, clients, farms, fields (with boundary polygon text), tasks, operators, machines,
 * implements, fertilizers and chemicals. The ReadImplements and ReadGuidance methods open the card
 * through a model factory and return implements and guidance lines as XML strings, which the
 * Deserialize methods can read back. CopyGuidanceLines and the two existence checks work on a
 * folder's ImportExport.SpatialCatalog. Each card read replaces the shared _gs2Factory and _model,
 * and the unit factory made in the constructor is needed by every product and area read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using TorraNor.COM.FODM;
using TorraNor.COM.UOM;

using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.EIC.SpatialTools.Common;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Declares no members; eicMachineReader implements it alongside IfoFODD.
    /// </summary>
    public interface _eicSetupReader
    {
    }

    /// <summary>
    /// AutoDispatch gives COM clients late-bound access to the public members, and the ProgId and
    /// Guid let them create this class by name or by class ID.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true), ProgId("eicFOD.eicMachineReader")]
    [Guid("3CAA1405-AB0B-41d6-B86A-AFCEE8A0A6A3"), Serializable()]
    public class eicMachineReader : IfoFODD, _eicSetupReader
    {
        #region Private Variables

        /// <summary>
        /// Created once in the constructor; ReadFertilizers, ReadChemicals, ReadCrops and
        /// LoadUOMValue all take their units from it.
        /// </summary>
        private ImpsUOMFactory _UOMFactory;
        /// <summary>
        /// Replaced by GetRCDCardModel on every card read and also by DeserializeImplement and
        /// DeserializeGuideance, so it holds whichever factory was built last.
        /// </summary>
        private GS2ModelFactory _gs2Factory;
        /// <summary>
        /// The card model from the last GetRCDCardModel call; the Read methods enumerate its
        /// streams straight after building it.
        /// </summary>
        private RcdCardModel _model;
        /// <summary>
        /// Written only by ValidateFolder, which also returns it.
        /// </summary>
        private Boolean _isValid = false;

        /// <summary>
        /// Name returns this text; Language and Context start from the values below and the host
        /// may overwrite them through their setters.
        /// </summary>
        private String _name = "GS2 Setup Reader";
        private String _version = "3.0";
        private String _language = "EN";
        private String _context = "Setup";
        private String _syncName = "GS2";

        /// <summary>
        /// None of these flags has a setter, so the matching properties report false for the life
        /// of the object.
        /// </summary>
        private Boolean _multiSelect = false;
        private Boolean _canAdvanced = false;
        private Boolean _canSummarize = false;
        private Boolean _canSelectProducts = false;
        private Boolean _canSetSensors = false;

        /// <summary>
        /// Created in the constructor and exposed through RxReaders; ReadFields hands it each
        /// field's catalog folder, so catalogs gather here across reads.
        /// </summary>
        private eicRxReaders _rxReaders = null;
        /// <summary>
        /// Rebuilt from each setup document that ReadSetupIntoLoader loads.
        /// </summary>
        private XmlNamespaceManager _nsm = null;

        /// <summary>
        /// Host ID passed to the model factory by GetRCDCardModel and DeserializeGuideance;
        /// DeserializeImplement uses a freshly generated Guid instead.
        /// </summary>
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

        #endregion

        #region Constructor

        public eicMachineReader()
        {
            // The object comes back from Common.CreateObject under the given name, and the cast
            // throws InvalidCastException if it does not implement ImpsUOMFactory.
            _UOMFactory = (ImpsUOMFactory) Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
            _rxReaders = new eicRxReaders();
        }

        #endregion

        #region IfoDeviceReader Properties

        public String Name
        {
            get { return _name; }
        }

        public String Version
        {
            get
            {
                // Reports the executing assembly's four-part version, major.minor.build.revision,
                // rather than the _version field.
                Assembly thisApplication = Assembly.GetExecutingAssembly();
                AssemblyName appName = thisApplication.GetName();
                Version appVersion = appName.Version;
                return appVersion.ToString();
            }
        }

        public String Language
        {
            get { return _language; }
            set { _language = value; }
        }

        public Boolean MultiSelect
        {
            get { return _multiSelect; }
        }

        public Boolean CanSelectProducts
        {
            get { return _canSelectProducts; }
        }

        public Boolean CanSetSensors
        {
            get { return _canSetSensors; }
        }

        public Boolean CanAdvanced
        {
            get { return _canAdvanced; }
        }

        public Boolean CanSummarize
        {
            get { return _canSummarize; }
        }

        public String Context
        {
            get { return _context; }
            set { _context = value; }
        }

        public String SyncName
        {
            get { return _syncName; }            
        }

        #endregion

        #region IfoDeviceReader Public Methods

        /// <summary>
        /// Load the device properties, such as serial and model.
        /// </summary>
        /// <param name="loader">Recieves the device properties.</param>
        /// <returns>True if sucessful.</returns>
        public Boolean LoadDeviceProperties(IfoDeviceLoader loader)
        {
            // Returns success without reading anything or touching the loader.
            return true;
        }

        /// <summary>
        /// Validates that the folder points to a valid device.
        /// </summary>
        /// <param name="loader">Device Loader.</param>
        /// <param name="folder">Folder passed into the reader.</param>
        /// <param name="callback">Callback object.</param>
        /// <returns>True if the folder points to a file that it can read.</returns>
        public Boolean ValidateFolder(IfoDeviceLoader loader, String folder, IfoCallBack callback)
        {
            // The path is built by plain concatenation, so a folder "E:" is checked as
            // "E:\RCD\setup.fds".
            if (System.IO.File.Exists(folder + "\\RCD\\setup.fds"))
            {
                // Registers the setup file on the loader's device under the name "Setup" only when
                // the file exists; a missing file adds nothing and returns false.
                loader.Device.Files.Create("Setup", folder + "\\RCD\\setup.fds", true, false, "");
                _isValid = true;
            }
            else
            {
                _isValid = false;
            }
            return _isValid;
        }
        #endregion
        #region eicSetupReader methods

        /// <summary>
        /// Builds a new factory from the file and host ID and then the card model from it,
        /// discarding whatever model the last read left.
        /// </summary>
        private void GetRCDCardModel(string filename)
        {
            _gs2Factory = GS2ModelFactory.Create(filename, _hostID);
            _model = _gs2Factory.CreateCardModel();
        }

        /// <summary>
        /// Returns every implement in the card's setup streams whose name equals machineName, each
        /// as a name, serial number, ID string and its XML. Any error is shown in a message box,
        /// and the implements gathered before it are still returned.
        /// </summary>
        public List<eicMachine> ReadImplements(string machineName, string filename, IfoCallBack callback)
        {
            const int fileCount = 0;
            int count = 0;
            StringWriter sWriter = new StringWriter(new System.Text.StringBuilder());
            List<eicMachine> retval = new List<eicMachine>();
            try
            {
                // With fileCount fixed at 0 the progress range ends at 0, and the single step
                // below reports 100.
                if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, (double)(fileCount * 100));
                count++;
                if (callback != null) callback.Progress((double)(count * 100));
                GetRCDCardModel(filename);
                // Only Setup streams are imported; the finally below releases each imported stream
                // even when reading its implements throws.
                foreach (IRcdStream stream in _model.GetAllStreams())
                {
                    if (stream.Type == TargetStreamType.Setup)
                    {
                        stream.Import();
                        try
                        {
                            // A Setup stream that is not an ISetupStream leaves this null, so the
                            // loop below throws into the outer catch after Release has run.
                            ISetupStream setupStream = stream as ISetupStream;
                            //Extract IMplements from the setup.fds file
                            foreach (IImplement implement in setupStream.Setup.Implements)
                            {
                                // Ordinal comparison ignoring case, so "Planter" matches
                                // "PLANTER"; machineName must not be null or the call throws.
                                if (machineName.Equals(implement.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    // A new writer for each match keeps each implement's XML
                                    // separate instead of appending to the last one's text.
                                    sWriter = new StringWriter(new System.Text.StringBuilder());
                                    String name = implement.Name;
                                    // The serializer is built for the runtime type, so the
                                    // concrete class's public members are written, not only those
                                    // on IImplement.
                                    XmlSerializer serializer = new XmlSerializer(implement.GetType());
                                    serializer.Serialize(sWriter, implement);
                                    // The implement's ID is stored as its ToString text so callers
                                    // get a plain string key.
                                    eicMachine machine = new eicMachine(implement.Name, implement.SerialNumber, implement.ID.ToString(), sWriter.ToString());
                                    retval.Add(machine);
                                }
                            }
                        }
                        finally { stream.Release(); }
                    }
                }
                if (callback != null) callback.EndProgress();
            }
            catch (Exception error)
            {
                // The message box blocks until closed; afterwards the method goes on to return the
                // list.
                MessageBox.Show("Error: " + error.Message + "\r\r" + error.StackTrace, "Reader Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            // sWriter is assigned on every path, so the list gathered so far is what comes back.
            return sWriter != null ? retval : null;
        }

        /// <summary>
        /// Like the filtered overload but returns every implement in each setup stream, and reads
        /// each one's XML back in to check that it deserializes.
        /// </summary>
        public List<eicMachine> ReadImplements(string filename, IfoCallBack callback)
        {
            const int fileCount = 0;
            int count = 0;
            List<eicMachine> retval = new List<eicMachine>();
            StringWriter sWriter = new StringWriter(new System.Text.StringBuilder());
            try
            {
                if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, (double)(fileCount * 100));
                count++;
                if (callback != null) callback.Progress((double)(count * 100));
                GetRCDCardModel(filename);
                foreach (IRcdStream stream in _model.GetAllStreams())
                {
                    if (stream.Type == TargetStreamType.Setup)
                    {
                        stream.Import();
                        try
                        {
                            ISetupStream setupStream = stream as ISetupStream;
                            
                            //Extract IMplements from the setup.fds file
                            foreach (IImplement implement in setupStream.Setup.Implements)
                            {
                                // One writer per implement, so each eicMachine gets only its own
                                // XML.
                                sWriter = new StringWriter(new System.Text.StringBuilder());
                                String name = implement.Name;
                                XmlSerializer serializer = new XmlSerializer(implement.GetType());
                                serializer.Serialize(sWriter, implement);
                                eicMachine machine = new eicMachine(implement.Name, implement.SerialNumber, implement.ID.ToString(), sWriter.ToString());
                                retval.Add(machine);

                                //NOW WE PUSH BACK #'sWriter' INTO IMPLEMENT
                                byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(sWriter.ToString());
                                MemoryStream memoryData = new MemoryStream(xmlBytes);
                                // A MemoryStream built over a byte array already starts at
                                // position 0; setting it again changes nothing.
                                memoryData.Position = 0;
                                XmlReader xml = XmlReader.Create(memoryData);
                                // CanDeserialize checks that the root element matches the
                                // serializer's type; the result goes only to debug output and does
                                // not change the returned list.
                                if (serializer.CanDeserialize(xml))
                                {
                                    IImplement deserialize = serializer.Deserialize(xml) as IImplement;
                                    Debug.WriteLine(String.Format("Implement:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.Name, deserialize.SerialNumber, deserialize.ID.ToString()));
                                }
                            }
                            
                        }
                        finally { stream.Release(); }
                    }
                }
                if (callback != null) callback.EndProgress();
            }
            catch (Exception error)
            {
                MessageBox.Show("Error: " + error.Message + "\r\r" + error.StackTrace, "Reader Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            return sWriter != null ? retval : null;
        }

        #endregion

        #region Guidance Section

        /// <summary>
        /// Reads back implement XML such as ReadImplements produces and returns a one-line summary
        /// of name, serial number and ID, or a fixed message when the root element does not match.
        /// Malformed XML is not caught here and the exception reaches the caller. The call also
        /// replaces the shared _gs2Factory.
        /// </summary>
        public string DeserializeImplement(string serializedXML)
        {


            _gs2Factory = GS2ModelFactory.Create("", Guid.NewGuid());
            // This implement is not returned; it exists so that GetType gives the concrete class
            // the factory builds, which XmlSerializer needs in place of the IImplement interface.
            IImplement impl = _gs2Factory.CreateImplement("test", "test", _gs2Factory.CreateOutOfBoxImplementType(ImplementType.Aerator));
             
            XmlSerializer serializer = new XmlSerializer(impl.GetType());

            // Encoded as UTF-16 to match the utf-16 declaration that serializing to a StringWriter
            // writes.
            byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(serializedXML);

            MemoryStream memoryData = new MemoryStream(xmlBytes);
            memoryData.Position = 0;
            XmlReader xml = XmlReader.Create(memoryData);

            // A root element of another type makes this false, and the fixed message is returned
            // instead of throwing.
            if (serializer.CanDeserialize(xml))
            {
                IImplement deserialize = serializer.Deserialize(xml) as IImplement;
                Debug.WriteLine(String.Format("Implement:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.Name, deserialize.SerialNumber, deserialize.ID.ToString()));
                return String.Format("Implement:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.Name, deserialize.SerialNumber, deserialize.ID.ToString());
            }
            else
                return "Implement could not be deserialized";
        }

        /// <summary>
        /// The type string picks which guidance class to deserialize; the accepted values are the
        /// same tags ReadGuidance stores, compared with ==, so case must match exactly. Any other
        /// value returns a fixed message without reading the XML. Malformed XML throws out of the
        /// call, and the shared _gs2Factory is replaced.
        /// </summary>
        public string DeserializeGuideance(string type, string serializedXML)
        {
            
            _gs2Factory = GS2ModelFactory.Create("", _hostID);

            byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(serializedXML);

            MemoryStream memoryData = new MemoryStream(xmlBytes);
            memoryData.Position = 0;
            // The reader is created before the type is checked, but it only reads content when
            // CanDeserialize is called in a branch.
            XmlReader xml = XmlReader.Create(memoryData);

            if (type == "IABLine")
            {
                // Built with null arguments only so that GetType yields the concrete AB line class
                // for the serializer.
                IABLine Line = _gs2Factory.CreateABLine("test", null, null, null, null, null, null);
                XmlSerializer serializer = new XmlSerializer(Line.GetType());

                if (serializer.CanDeserialize(xml))
                {
                    IABLine deserialize = serializer.Deserialize(xml) as IABLine;
                    // The label "SN" here carries the line's HostID, since AB lines are summarized
                    // by host rather than serial number.
                    Debug.WriteLine(String.Format("IABLine:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.Name, deserialize.HostID, deserialize.ID.ToString()));
                    return String.Format("IABLine:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.Name, deserialize.HostID, deserialize.ID.ToString());
                }
                else
                    return "Cannot deserialize IABLine";
            }
            else if (type == "ICircleTrack")
            {
                // As with AB lines, this circle track is created only to get its runtime type.
                ICircleTrack Line = _gs2Factory.CreateCircleTrack("test", null, null, null, null, null);
                XmlSerializer serializer = new XmlSerializer(Line.GetType());
                if (serializer.CanDeserialize(xml))
                {
                    ICircleTrack deserialize = serializer.Deserialize(xml) as ICircleTrack;
                    Debug.WriteLine(String.Format("ICircleTrack:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.Name, deserialize.HostID, deserialize.ID.ToString()));
                    return String.Format("ICircleTrack:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.Name, deserialize.HostID, deserialize.ID.ToString()); 
                }
                else
                    return "Cannot deserialize ICircleTrack";
            }
            else if (type == "ICurvedTrackLine")
            {
                // As above, created only to get the curved track line's runtime type.
                ICurvedTrackLine Line = _gs2Factory.CreateCurvedTrackLine(null, null, null, null);
                XmlSerializer serializer = new XmlSerializer(Line.GetType());
                if (serializer.CanDeserialize(xml))
                {
                    ICurvedTrackLine deserialize = serializer.Deserialize(xml) as ICurvedTrackLine;
                    // Curved track lines are named by their FileName in the summary because that
                    // is what ReadGuidance stores as their name.
                    Debug.WriteLine(String.Format("ICurvedTrackLine:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.FileName, deserialize.HostID, deserialize.ID.ToString()));
                    return String.Format("ICurvedTrackLine:  Name:  {0}, SN:  {1}, ID:  {2}", deserialize.FileName, deserialize.HostID, deserialize.ID.ToString());
                }
                else
                    return "Cannot deserialize ICurvedTrackLine";
            }
            else
                return "Not a valid GS2 Guidance type";
        }

        /// <summary>
        /// Collects guidance from every Spatial stream of the card: all AB lines, all circle tracks
        /// and at most one curved track line, each as XML with a type tag and the owning field's
        /// ID. Errors are shown in a message box and the guidance gathered before the error is
        /// returned.
        /// </summary>
        public List<eicGuidance> ReadGuidance(string filename, IfoCallBack callback)
        {
            const int fileCount = 0;
            int count = 0;
            List<eicGuidance> retval = new List<eicGuidance>();
            StringWriter sWriter = new StringWriter(new System.Text.StringBuilder());
            try
            {
                if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, (double)(fileCount * 100));
                count++;
                if (callback != null) callback.Progress((double)(count * 100));

                GetRCDCardModel(filename);

                foreach (IRcdStream stream in _model.GetAllStreams())
                {
                    // Only Spatial streams hold guidance here; each one imported is released in
                    // the finally below.
                    if (stream.Type == TargetStreamType.Spatial)
                    {
                        stream.Import();

                        try
                        {
                            // A Spatial stream that is not an IFieldImportExportStream leaves this
                            // null, and the next loop throws into the outer catch after Release
                            // has run.
                            IFieldImportExportStream fieldStream = stream as IFieldImportExportStream;

                            foreach (IABLine abLine in fieldStream.ABLines)
                            {
                                // A new writer for each line keeps each guidance entry's XML
                                // separate.
                                sWriter = new StringWriter(new System.Text.StringBuilder());
                                String name = abLine.Name;
                                XmlSerializer serializer = new XmlSerializer(abLine.GetType());
                                serializer.Serialize(sWriter, abLine);
                                // The tag "IABLine" is the value DeserializeGuideance expects to
                                // read this XML back.
                                eicGuidance guidance = new eicGuidance(abLine.Name, abLine.ID.ToString(),  sWriter.ToString(), "IABLine", fieldStream.Field.ID.ToString());                            
                                retval.Add(guidance);
                            }

                            foreach (ICircleTrack circle in fieldStream.CircleTracks)
                            {
                                sWriter = new StringWriter(new System.Text.StringBuilder());
                                String name = circle.Name;
                                XmlSerializer serializer = new XmlSerializer(circle.GetType());
                                serializer.Serialize(sWriter, circle);
                                // Tagged "ICircleTrack" for DeserializeGuideance; the field ID
                                // ties the track to its field.
                                eicGuidance guidance = new eicGuidance(circle.Name, circle.ID.ToString(), sWriter.ToString(), "ICircleTrack", fieldStream.Field.ID.ToString());
                                retval.Add(guidance);
                            }

                            // A stream exposes a single curved track line, which may be absent;
                            // when present it adds one entry.
                            if (fieldStream.CurvedTrackLine != null)
                            {
                                ICurvedTrackLine cur = fieldStream.CurvedTrackLine;

                                sWriter = new StringWriter(new System.Text.StringBuilder());
                                String name = cur.FileName;
                                XmlSerializer serializer = new XmlSerializer(cur.GetType());
                                serializer.Serialize(sWriter, cur);
                                // Named by FileName, as the curved track line has no Name used
                                // here, and tagged "ICurvedTrackLine".
                                eicGuidance guidance = new eicGuidance(cur.FileName, cur.ID.ToString(), sWriter.ToString(), "ICurvedTrackLine", fieldStream.Field.ID.ToString());
                                retval.Add(guidance);
                            }
                        }
                        finally { stream.Release(); }
                    }
                }
                if (callback != null) callback.EndProgress();
            }
            catch (Exception error)
            {
                MessageBox.Show("Error: " + error.Message + "\r\r" + error.StackTrace, "Reader Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            return sWriter != null ? retval : null;
        }
        #endregion

        #region IfoDeviceReader Public Methods 2

        /// <summary>
        /// Read the file data into the summary loader.
        /// </summary>
        /// <param name="summaryLoader">Recieves the summary data.</param>
        /// <param name="files">List of files to read.</param>
        /// <param name="callback">Callback object.</param>
        /// <returns>True if the files were read.</returns>
        public Boolean ReadFiles(IfoSummaryLoader summaryLoader, IfoFiles files, IfoCallBack callback)
        {
            Int32 fileCount = 0;
            Int32 count = 0;

            // The cast yields null for a loader that does not implement IfoSummaryLoader3, and
            // that null is what ReadSetupIntoLoader then receives.
            IfoSummaryLoader3 summaryLoader3 = summaryLoader as IfoSummaryLoader3;

            foreach (IfoFile file in files)
            {
                if (file.Selected) fileCount++;
            }

            // Progress advances 100 units per selected file; only the selected files are read.
            if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, (double)(fileCount * 100));
            Boolean bReturn = fileCount > 0;
            // With three files of which the first and third are selected, progress runs from 0 to
            // 200 and reports 100 and then 200.
            foreach (IfoFile file in files)
            {
                if (!file.Selected) continue;
                count++;
                if (callback != null) callback.Progress((double)(count * 100));

                // Stops at the first file that could not be read.
                bReturn = ReadSetupIntoLoader(summaryLoader3, file.FullPath);
                if (!bReturn) break;
            }
            if (callback != null) callback.EndProgress();
            // True only when at least one file was selected and every selected file was read.
            return bReturn;
        }

        #endregion

        #region IfoFODD Reader Methods
        
        /// <summary>
        /// Matches CanAdvanced, which is also false, so the host has no advanced dialog to show.
        /// </summary>
        public Boolean ShowAdvanced()
        {
            return false;
        }

        /// <summary>
        /// Matches CanSummarize, which is also false.
        /// </summary>
        public Boolean ShowSummary()
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Creates a new summary loader, fills it from one setup file and returns its Summary, or
        /// null when the file is missing or any step of reading it throws.
        /// </summary>
        public IfoSummary3 ReadSetupFile(String filename)
        {
            IfoSummaryLoader3 loader = (IfoSummaryLoader3)Common.CreateObject("FODM.foSummaryLoader");
            if (ReadSetupIntoLoader(loader, filename))
            {
                return loader.Summary;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the setup XML and feeds each section to the loader. Returns false when the file
        /// does not exist or any step throws, with the stack trace sent to debug output; entries
        /// added before the exception stay in the loader.
        /// </summary>
        public Boolean ReadSetupIntoLoader(IfoSummaryLoader3 loader, String filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    // The reader is closed once the document is loaded, before the sections are
                    // read.
                    System.IO.StreamReader file = new System.IO.StreamReader(filename);
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, the document's external DTDs and entities are not fetched
                    // while loading.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(file);
                    file.Close();

                    _nsm = BuildNameSpaceManager(xmlDoc);

                    // Crops and their varieties come first; clients are added before farms and
                    // farms before fields, so each clientRef or farmRef passed on names a domain
                    // already added.
                    ReadCrops(loader, xmlDoc);
                    ReadClients(loader, xmlDoc);
                    ReadFarms(loader, xmlDoc);
                    // ReadFields also needs the file name, because each field's boundary and
                    // catalog folder sit beside the setup file.
                    ReadFields(loader, xmlDoc, filename);
                    ReadTasks(loader, xmlDoc);
                    ReadOperators(loader, xmlDoc);
                    // Machines and implements both come from this call; a duplicate type erid
                    // makes it throw and the whole read return false.
                    ReadMachines(loader, xmlDoc);
                    ReadFertilizers(loader, xmlDoc);
                    ReadChemicals(loader, xmlDoc);

                    return true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.StackTrace.ToString());
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the same instance on every call, holding every catalog that ReadFields has
        /// passed to it.
        /// </summary>
        public eicRxReaders RxReaders
        {
            get { return _rxReaders; }
        }

        /// <summary>
        /// Copy's a fieldID's guidance (and child curved tracks) from one folder to a destination folder
        /// </summary>
        public bool CopyGuidanceLines(string fromFolder, string toFolder)
        {
            // Copies guidance between folders: both folders must already hold
            // ImportExport.SpatialCatalog. It returns true only when the source catalog yields at
            // least one line node and nothing throws; otherwise false.
            bool retVal = false;

            string fromSpatialFile = fromFolder + "\\ImportExport.SpatialCatalog";
            string toSpatialFile = toFolder + "\\ImportExport.SpatialCatalog";

            if (File.Exists(fromSpatialFile) && File.Exists(toSpatialFile))
            {
                try
                {

                    // NodeKeeper.ReadLines supplies the source catalog's line nodes; a null or
                    // empty result leaves retVal false and the destination unchanged.
                    System.Xml.XmlNodeList lines = NodeKeeper.ReadLines(fromSpatialFile);

                    if (lines != null && lines.Count > 0)
                    {
                        foreach (XmlNode line in lines)
                        {
                            // Only curved track line nodes give a file name; other lines return an
                            // empty string and need no file copy.
                            string lineFileName = CurvedTrackFileName(line);

                            if (lineFileName.Length > 0)
                            {
                                string fromCurved = System.IO.Path.Combine(fromFolder, lineFileName);
                                string toCurved = System.IO.Path.Combine(toFolder, lineFileName);
                                // A file is copied only when both resolved paths stay under their
                                // folders, so a fileName such as "..\x.fdShape" resolves outside
                                // and is skipped; the copy overwrites an existing target.
                                if (IsInsideFolder(fromFolder, fromCurved) && IsInsideFolder(toFolder, toCurved))
                                    System.IO.File.Copy(fromCurved, toCurved, true);
                            }
                        }

                        // The destination catalog receives the source's line nodes after their
                        // shape files have been copied.
                        NodeKeeper.WriteLines(toSpatialFile, lines);
                        retVal = true;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                    System.Diagnostics.Debug.WriteLine(ex.StackTrace.ToString());
                    // An IO or XML error returns false, but shape files already copied stay in the
                    // destination.
                    retVal = false;
                }
            }

            return retVal;
        }
        /// <summary>
        /// Checks the folder's spatial catalog for guidance lines. GUIDANCE ONLY
        /// </summary>
        public bool GuidanceLinesExist(string folder)
        {
            // False when the folder has no catalog; otherwise the answer comes from
            // NodeKeeper.LinesExist on that catalog.
            bool retVal = false;

            string catalog = System.IO.Path.Combine(folder, "ImportExport.SpatialCatalog");

            if (File.Exists(catalog))
                retVal = NodeKeeper.LinesExist(catalog);

            return retVal;
        }
        /// <summary>
        /// Checks whether the folder holds a spatial catalog file. GUIDANCE ONLY
        /// </summary>
        public bool MapExists(string folder)
        {
            bool retVal = false;
            string spatialFile = System.IO.Path.Combine(folder, "ImportExport.SpatialCatalog");
            // Checks only that the catalog file exists, not what it contains.
            retVal = File.Exists(spatialFile);
            return retVal;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // An empty or null folder is taken as the current directory; the root is made absolute
            // so relative and absolute inputs compare alike.
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator keeps "C:\data" from matching "C:\database\a.fdShape", since
            // the root becomes "C:\data\".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // Both paths are made absolute, which resolves ".." segments, and then compared
            // ignoring case; "C:\data\sub\a.fdShape" passes for root "C:\data\".
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private string CurvedTrackFileName(XmlNode curvedTrackNode)
        {
            string retVal = string.Empty;

            // The node name is compared in lower case, so "CurvedTrackLine" matches; any other
            // node gives an empty result.
            if (curvedTrackNode.Name.ToLower() == "curvedtrackline")
            {
                retVal = (string)Common.XML_ValueFromAttribute("fileName", curvedTrackNode, string.Empty);

                // The extension is replaced so the copy targets the shape file, e.g. "track1.xml"
                // becomes "track1.fdShape"; a name with no extension gets ".fdShape" added.
                if (retVal.Length > 0)
                    retVal = Path.ChangeExtension(retVal, "fdShape");
            }

            return retVal;
        }

        private void ReadClients(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            // Searches the whole document by tag name, so Client elements at any depth are read.
            XmlNodeList theList = xmlDoc.GetElementsByTagName("Client");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    // The client's key and GUID are both its erid text, and clients get an empty
                    // parent key.
                    IfoDomain theDomain = loader.AddDomainEx(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), FODM_DomainTypes.FODM_DomainType_Client, "", "", "");
                    theDomain.GUID = theID.ToString();
                }
            }
        }

        private void ReadFarms(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            XmlNodeList theList = xmlDoc.GetElementsByTagName("Farm");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    // The farm's parent key is its clientRef, which matches the key ReadClients
                    // gave that client.
                    Guid parentID = (Guid)Common.XML_ValueFromAttribute("clientRef", node, new Guid());
                    IfoDomain theDomain = loader.AddDomainEx(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), FODM_DomainTypes.FODM_DomainType_Farm, parentID.ToString(), "", "");
                    theDomain.GUID = theID.ToString();
                }
            }
        }

        /// <summary>
        /// Adds each Field as a domain under its farm, loads its reported area from the Area child,
        /// stores its boundary as polygon text and passes its catalog folder to _rxReaders. Each
        /// field's files are looked up in a folder named by the field's erid beside the setup file.
        /// </summary>
        private void ReadFields(IfoSummaryLoader3 loader, XmlDocument xmlDoc, String filename)
        {
            XmlNodeList theList = xmlDoc.GetElementsByTagName("Field");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    Guid parentID = (Guid)Common.XML_ValueFromAttribute("farmRef", node, new Guid());
                    IfoDomain theDomain = loader.AddDomainEx(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), FODM_DomainTypes.FODM_DomainType_Field, parentID.ToString(), "", "");
                    // LoadUOMValue leaves the area unchanged when there is no Area child and
                    // swallows conversion errors.
                    LoadUOMValue(theDomain.ReportedArea, Common.XML_SearchForChild("Area", node));
                    theDomain.GUID = theID.ToString();
                    // A separate factory rooted at the setup file's folder is built for every
                    // field and used for its boundary import.
                    GS2ModelFactory factory = GS2ModelFactory.Create(Directory.GetParent(filename).ToString(), new Guid());
                    theDomain.BoundaryWKT = ReadBoundary(theID, filename, factory);
                    // The folder passed is "<setup folder>\<field erid>", the same folder
                    // GetBoundaryFilename reads its catalog from.
                    _rxReaders.ReadOneCatalog(Directory.GetParent(filename).ToString() + "\\" + theID.ToString());
                }
            }
        }

        /// <summary>
        /// Builds a boundary object for the field, points it at the file its catalog names, imports
        /// its shapes and returns them as one POLYGON text. Returns an empty string when the
        /// catalog names no file, when no shapes are found or when any step throws.
        /// </summary>
        internal static String ReadBoundary(Guid erid, String filename, GS2ModelFactory factory)
        {
            try
            {
                String comma = "";
                // The boundary is created with the default MBR from CreateDefaultMBR before its
                // shapes are imported.
                IBoundary theBoundary = factory.CreateBoundary(BoundaryType.BoundaryType_Farm, erid, CreateDefaultMBR(factory));
                theBoundary.FileName = GetBoundaryFilename(erid, filename);
                if (theBoundary.FileName.Length > 0)
                {
                    theBoundary.ImportSpatialLayer();
                    Debug.WriteLine("ShapeCount: " + theBoundary.ShapeLayer.ShapeCount);
                    if (theBoundary.ShapeLayer.ShapeCount > 0)
                    {
                        // Each part's points are written as "X Y" pairs separated by commas, in
                        // brackets of their own. The comma left over from a part's last point
                        // separates it from the next part. A part with points (1,2),(3,4) gives
                        // POLYGON((1 2,3 4)). Two parts give POLYGON((1 2,3 4),(5 6,7 8)).
                        System.Text.StringBuilder polygons = new System.Text.StringBuilder("POLYGON(");
                        theBoundary.ShapeLayer.ResetShapeCursor();
                        // Parts from every shape in the layer are written into the same POLYGON
                        // text.
                        while (theBoundary.ShapeLayer.MoveToNextShape())
                        {
                            IShape shape = theBoundary.ShapeLayer.CurrentShape;
                            shape.ResetPartCursor();
                            while (shape.MoveToNextPart())
                            {
                                polygons.Append(comma);
                                polygons.Append("(");
                                comma = "";
                                IPart part = shape.CurrentPart;
                                part.ResetPointCursor();
                                while (part.MoveToNextPoint())
                                {
                                    JohnDeere.EIC.SpatialTools.Interfaces.IPoint point = part.CurrentPoint;
                                    polygons.Append(comma);
                                    // Invariant culture keeps the decimal point a period whatever
                                    // the machine's locale, so 1.5 is written as "1.5" and not
                                    // "1,5".
                                    polygons.Append(point.X.SourceValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    polygons.Append(" ");
                                    polygons.Append(point.Y.SourceValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    comma = ",";
                                }
                                polygons.Append(")");            //End of part
                            }
                        }
                        polygons.Append(")");            //End of polygons
                        return polygons.ToString();
                    }
                    else
                        return "";
                }
                else
                    return "";
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// Reads "&lt;setup folder&gt;\&lt;erid&gt;\ImportExport.SpatialCatalog" and returns the
        /// fileName attribute of its first Boundary element; returns an empty string when the
        /// catalog or any Boundary element is missing.
        /// </summary>
        private static String GetBoundaryFilename(Guid erid, String filename)
        {
            String fn = Directory.GetParent(filename).ToString() + "\\" + erid.ToString() + "\\" + "ImportExport.SpatialCatalog";
            if (File.Exists(fn))
            {
                System.IO.StreamReader file = new System.IO.StreamReader(fn);
                XmlDocument catalog = new XmlDocument();
                // As with the setup file, external resources are not fetched while loading the
                // catalog.
                catalog.XmlResolver = null;
                catalog.Load(file);
                file.Close();
                XmlNodeList theList = catalog.GetElementsByTagName("Boundary");
                if (theList.Count > 0)
                {
                    XmlNode node = theList[0];
                    // The boundary node is written to debug output only; it does not affect the
                    // returned name.
                    Debug.WriteLine(node.InnerXml);
                    Debug.WriteLine(node.OuterXml);
                    return (String)Common.XML_ValueFromAttribute("fileName", node, "");
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        } 

        private void ReadTasks(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            // Each task is keyed by its erid, and its GUID copies the key the loader assigned.
            XmlNodeList theList = xmlDoc.GetElementsByTagName("Task");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    IfoTask theTask = loader.AddTask(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), "");
                    theTask.GUID = theTask.Key;
                }
            }
        }

        private void ReadOperators(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            // Each operator is keyed by its erid, and its GUID copies the key the loader assigned.
            XmlNodeList theList = xmlDoc.GetElementsByTagName("Operator");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    IfoOperator theOperator = loader.AddOperator(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), "");
                    theOperator.GUID = theOperator.Key;
                }
            }
        }

        /// <summary>
        /// Adds machines and then implements through AddMachine, its last argument true for
        /// machines and false for implements. Each pass first maps its type erids to names; a
        /// duplicate erid in either type list makes Dictionary.Add throw ArgumentException, which
        /// ends the whole setup read. A reference that matches no type leaves SubType unset.
        /// </summary>
        private void ReadMachines(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            String type = "";
            Dictionary<Guid, String> typeNames = new Dictionary<Guid, String>();

            XmlNodeList machTypeList = xmlDoc.GetElementsByTagName("MachineType");
            foreach (XmlNode mt in machTypeList)
            {
                typeNames.Add((Guid)Common.XML_ValueFromAttribute("erid", mt, new Guid()),
                              (String)Common.XML_ValueFromAttribute("name", mt, ""));
            }

            XmlNodeList theList = xmlDoc.GetElementsByTagName("Machine");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    IfoMachine theMachine = loader.AddMachine(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), "", true);
                    theMachine.GUID = theMachine.Key;
                    type = "";
                    // TryGetValue sets type to null on a miss, and SubType is then left as the
                    // loader made it.
                    if (typeNames.TryGetValue((Guid)Common.XML_ValueFromAttribute("machineTypeRef", node, new Guid()), out type))
                    {
                        theMachine.SubType = type;
                    }
                }
            }

            // Clearing and refilling the map keeps machine type names from resolving implement
            // references.
            typeNames.Clear();
            machTypeList = xmlDoc.GetElementsByTagName("ImplementType");
            foreach (XmlNode mt in machTypeList)
            {
                typeNames.Add((Guid)Common.XML_ValueFromAttribute("erid", mt, new Guid()),
                              (String)Common.XML_ValueFromAttribute("name", mt, ""));
            }

            XmlNodeList implList = xmlDoc.GetElementsByTagName("Implement");
            foreach (XmlNode impl in implList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", impl, new Guid());
                if (theID.ToString().Length > 2)
                {
                    IfoMachine theMachine = loader.AddMachine(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", impl, ""), "", false);
                    theMachine.GUID = theMachine.Key;
                    type = "";
                    // Implements look up their implementTypeRef in the ImplementType names.
                    if (typeNames.TryGetValue((Guid)Common.XML_ValueFromAttribute("implementTypeRef", impl, new Guid()), out type))
                    {
                        theMachine.SubType = type;
                    }
                }
            }
        }

        /// <summary>
        /// Adds each fertilizer as a product; only a materialClassification of exactly "Liquid"
        /// (gallons per acre) or "Dry" (pounds per acre) is accepted, compared case-sensitively,
        /// and any other value skips that fertilizer. A duplicate FertilizerType erid throws and
        /// ends the setup read.
        /// </summary>
        private void ReadFertilizers(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            String subType = "";
            Dictionary<Guid, String> typeNames = new Dictionary<Guid, String>();

            XmlNodeList fertTypeList = xmlDoc.GetElementsByTagName("FertilizerType");
            foreach (XmlNode ft in fertTypeList)
            {
                typeNames.Add((Guid)Common.XML_ValueFromAttribute("erid", ft, new Guid()),
                              (String)Common.XML_ValueFromAttribute("name", ft, ""));
            }

            XmlNodeList theList = xmlDoc.GetElementsByTagName("Fertilizer");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    ImpsUOM sourceUOM = null;
                    FODM_ProductForms form = FODM_ProductForms.FODM_ProductForm_Unknown;
                    String materialClassification = (String)Common.XML_ValueFromAttribute("materialClassification", node, "");
                    // "liquid" in lower case does not match, leaving sourceUOM null so the
                    // fertilizer is not added.
                    if (materialClassification.Equals("Liquid"))
                    {
                        form = FODM_ProductForms.FODM_ProductForm_Liquid;
                        sourceUOM = _UOMFactory.GetUOM(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomAcre);
                    }
                    else if (materialClassification.Equals("Dry"))
                    {
                        form = FODM_ProductForms.FODM_ProductForm_Dry;
                        sourceUOM = _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomAcre);
                    }

                    if (sourceUOM != null)
                    {
                        IfoProduct theProduct = loader.AddProductEx(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), "", sourceUOM,
                                                                    FODM_ProductTypes.mpsProductType_Fertilizer,
                                                                    form, null);
                        theProduct.GUID = theProduct.Key;
                        subType = "";
                        // The sub type is set only when fertilizerTypeRef names a known
                        // FertilizerType.
                        if (typeNames.TryGetValue((Guid)Common.XML_ValueFromAttribute("fertilizerTypeRef", node, new Guid()), out subType))
                        {
                            theProduct.SubType = subType;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as ReadFertilizers, but chemicals are added with the spray product type and
        /// their sub type comes from ChemicalType names.
        /// </summary>
        private void ReadChemicals(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            String subType = "";
            Dictionary<Guid, String> typeNames = new Dictionary<Guid, String>();

            XmlNodeList chemTypeList = xmlDoc.GetElementsByTagName("ChemicalType");
            foreach (XmlNode ct in chemTypeList)
            {
                typeNames.Add((Guid)Common.XML_ValueFromAttribute("erid", ct, new Guid()),
                              (String)Common.XML_ValueFromAttribute("name", ct, ""));
            }

            XmlNodeList theList = xmlDoc.GetElementsByTagName("Chemical");
            foreach (XmlNode node in theList)
            {
                Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", node, new Guid());
                if (theID.ToString().Length > 2)
                {
                    ImpsUOM sourceUOM = null;
                    FODM_ProductForms form = FODM_ProductForms.FODM_ProductForm_Unknown;
                    String materialClassification = (String)Common.XML_ValueFromAttribute("materialClassification", node, "");

                    // Case-sensitive like the fertilizer check; other classifications leave
                    // sourceUOM null and skip the chemical.
                    if (materialClassification.Equals("Liquid"))
                    {
                        form = FODM_ProductForms.FODM_ProductForm_Liquid;
                        sourceUOM = _UOMFactory.GetUOM(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomAcre);
                    }
                    else if (materialClassification.Equals("Dry"))
                    {
                        form = FODM_ProductForms.FODM_ProductForm_Dry;
                        sourceUOM = _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomAcre);
                    }

                    if (sourceUOM != null)
                    {
                        IfoProduct theProduct = loader.AddProductEx(theID.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), "", sourceUOM,
                                                                    FODM_ProductTypes.mpsProductType_Spray,
                                                                    form, null);
                        theProduct.GUID = theProduct.Key;
                        subType = "";
                        if (typeNames.TryGetValue((Guid)Common.XML_ValueFromAttribute("chemicalTypeRef", node, new Guid()), out subType))
                        {
                            theProduct.SubType = subType;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds each crop with an id above 0 as a commodity product and a crop joined to it, then
        /// adds the crop's direct CropVariety children as seed products whose sub type is the crop
        /// key. Brands are keyed by their erid text, and a duplicate brand erid makes Add throw and
        /// ends the setup read.
        /// </summary>
        private void ReadCrops(IfoSummaryLoader3 loader, XmlDocument xmlDoc)
        {
            //Read brands
            XmlNodeList brandList = xmlDoc.GetElementsByTagName("Brand");
            Dictionary<String, String> brands = new Dictionary<string, string>();
            foreach (XmlNode brd in brandList)
            {
                brands.Add((String)Common.XML_ValueFromAttribute("erid", brd, ""), (String)Common.XML_ValueFromAttribute("name", brd, ""));
            }

            XmlNodeList theList = xmlDoc.GetElementsByTagName("Crop");
            foreach (XmlNode node in theList)
            {
                //Loop thru crops
                int id = (int)Common.XML_ValueFromAttribute("id", node, 0);
                // Crops with an id of 0 or less are skipped, and so are their varieties.
                if (id > 0)
                {
                    // Every crop gets a commodity unit built from the same fixed arguments.
                    ImpsUOM uom = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound,
                                                              MPS_UOM_Units.uomBushel,
                                                              56.0,
                                                              15.5,
                                                              true, false) as ImpsUOM;

                    // Prefixed keys keep the product and crop for one id apart: id 7 gives product
                    // "P:7" and crop "C:7".
                    IfoProduct product = loader.AddProductEx("P:" + id.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), "",
                                                             uom, FODM_ProductTypes.mpsProductTypeCommodity, FODM_ProductForms.FODM_ProductForm_Dry, null);

                    IfoCrop crop = loader.AddCrop("C:" + id.ToString(), (String)Common.XML_ValueFromAttribute("name", node, ""), "");
                    // The legacyId attribute is kept as a crop property, reading "0" when the
                    // attribute is absent.
                    crop.Properties.Create("DeereLegacyID", "Deere Legacy ID", (String)Common.XML_ValueFromAttribute("legacyId", node, "0"));
                    loader.AddCommodityToCrop(crop.Key, product.Key);

                    //Read varieties
                    XmlNodeList varietyList = node.ChildNodes;
                    Debug.WriteLine("Varieties: " + varietyList.Count);
                    foreach (XmlNode variety in varietyList)
                    {
                        if (variety.Name.Equals("CropVariety"))
                        {
                            Guid theID = (Guid)Common.XML_ValueFromAttribute("erid", variety, new Guid());
                            String brdStr = "";
                            // When brandRef names a known brand, the brand name and a space come
                            // first: brand "Acme" and variety "X1" give "Acme X1"; otherwise the
                            // variety name stands alone.
                            if (brands.TryGetValue((String)Common.XML_ValueFromAttribute("brandRef", variety, ""), out brdStr))
                            {
                                brdStr = brdStr + " ";
                            }
                            brdStr = brdStr + (String)Common.XML_ValueFromAttribute("name", variety, "");
                            IfoProduct theProduct = loader.AddProductEx(theID.ToString(), brdStr, "",
                                _UOMFactory.GetUOM2(MPS_UOM_Units.uomSeed),
                                FODM_ProductTypes.mpsProductType_Seed,
                                FODM_ProductForms.FODM_ProductForm_Seed, null);
                            theProduct.GUID = theProduct.Key;
                            // The same count unit and the same seed-to-count value are passed in
                            // both pairs of arguments.
                            theProduct.AssignUnits(_UOMFactory.GetUOM2(MPS_UOM_Units.uomCount), _UOMFactory.GetUOMValueEx(MPS_UOM_Units.uomSeed, MPS_UOM_Units.uomCount, 80000), _UOMFactory.GetUOM2(MPS_UOM_Units.uomCount), _UOMFactory.GetUOMValueEx(MPS_UOM_Units.uomSeed, MPS_UOM_Units.uomCount, 80000));
                            // Linking the seed to its crop through SubType uses the crop key, e.g.
                            // "C:7".
                            theProduct.SubType = crop.Key;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an MBR with all four extents at 0.0 in "arcdeg" units for ReadBoundary to create
        /// boundaries with.
        /// </summary>
        private static IMBR CreateDefaultMBR(GS2ModelFactory factory)
        {
            return factory.CreateMBR("arcdeg", "arcdeg", 0.0, 0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Loads a value from an element's sourceUOM and value attributes into uomValue, converting
        /// the unit name through the unit factory. A null node leaves uomValue unchanged, and any
        /// exception goes to debug output so one bad value does not stop the field read.
        /// </summary>
        private void LoadUOMValue(ImpsUOMValue uomValue, XmlNode node)
        {
            try
            {
                if (node != null)
                {
                    String sourceUOM = (String)Common.XML_ValueFromAttribute("sourceUOM", node, "");
                    Double val = (Double)Common.XML_ValueFromAttribute("value", node, 0.0);
                    uomValue.LoadValue(val, _UOMFactory.DeereUOMToTorraNor(sourceUOM));
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Maps the prefixes ns, bt, rcdscbase, rcdsetup, rep, spatial, unit and xsi to their
        /// schema namespaces, over the document's own name table, for XPath queries that use those
        /// prefixes.
        /// </summary>
        private XmlNamespaceManager BuildNameSpaceManager (XmlDocument xmlDoc)
        {
            XmlNamespaceManager retVal = new XmlNamespaceManager(xmlDoc.NameTable);

            retVal.AddNamespace("ns", "urn:schemas-johndeere-com:Setup");
            retVal.AddNamespace("bt", "urn:schemas-johndeere-com:BasicTypes");
            retVal.AddNamespace("rcdscbase", "urn:schemas-johndeere-com:RCD:SpatialCatalog:Base");
            retVal.AddNamespace("rcdsetup", "urn:schemas-johndeere-com:RCD:Setup");
            retVal.AddNamespace("rep", "urn:schemas-johndeere-com:Representation");
            retVal.AddNamespace("spatial", "urn:schemas-johndeere-com:SpatialTypes");
            retVal.AddNamespace("unit", "urn:schemas-johndeere-com:UnitSystem");
            retVal.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            return retVal;
        }
    }
}
