/*
 * Wraps a log stream backed by an XML log file and, when constructed, gathers metadata for the
 * sibling ".fdd" path: key, name, folder, extension, date, size rounded to kilobytes and profile,
 * plus grower, farm, field, task and season properties read from the XML. The constructor also
 * classifies the major task type. It first scans the ConfigBlock for the operation class and the
 * machine-type identifier. If that leaves the type unknown, it inspects the stream's first parsed
 * log block. Subclasses supply validity and the actual reading through IsValidCore and ReadCore,
 * and Read lends them the unit factory only for the length of that call.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Specialized;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;

using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD.Log;

using JohnDeere.EIC.ModelsImpl;
using JohnDeere.EIC.ModelsImpl.DataModels;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;


namespace TorraNor.FODDs.eicFOD
{
	/// <summary>
	/// Everything except Selected and Tag is filled once by the constructor and then exposed
	/// read-only; derived classes add only IsValidCore and ReadCore.
	/// </summary>
	public abstract class RCDBaseFile
	{	
        /// <summary>
        /// Delegates with an empty profile, so the "Profile" property is still created, just with
        /// an empty value.
        /// </summary>
        internal RCDBaseFile(ILogStream stream, NameValueCollection parameters) : this(stream, parameters, "")
        {
        }

        /// <summary>
        /// Non-null only while Read is running, so ReadCore overrides are the only place it can be
        /// relied on.
        /// </summary>
        protected ImpsUOMFactory _UOMFactory;

        protected ILogStream _stream = null;

        protected NameValueCollection _parameters = null;

        protected IfoProperties _properties = null;

        protected string _key = "";

        protected string _fullPath = "";

        protected string _name = "";

        protected string _folder = "";

        protected string _extension = "";

        protected bool _selected = true;

        protected object _tag = null;
        protected FileInfo _fileInfo = null;
        /// <summary>
        /// Stays None when neither the XML scan nor the log-block fallback yields a classification,
        /// or when construction stops early.
        /// </summary>
        protected MajorTaskType _majorTaskType = MajorTaskType.None;

        internal RCDBaseFile(ILogStream stream, NameValueCollection parameters, string profile)
        {
            try
            {
                _stream = stream;
                _parameters = parameters;

                _properties = (IfoProperties)Common.CreateObject("FODM.foProperties");

                // The stream's FilePath locates both the XML parsed below and the sibling ".fdd"
                // file whose metadata is reported.
                var rcdLogFile = _stream as RCDLogFile;
                // Only the final extension is replaced, e.g. a path ending in run.xml gives
                // run.fdd in the same folder.
                string fddPath = System.IO.Path.ChangeExtension(rcdLogFile.FilePath, ".fdd");

                _fileInfo = new System.IO.FileInfo(fddPath);

                // Get info from the log stream
                _key = _fileInfo.Name;
                _name = _fileInfo.Name;
                _fullPath = fddPath;
                _folder = _fileInfo.DirectoryName;
                // Lowercased so callers comparing Extension need not handle case, e.g. ".FDD"
                // becomes ".fdd".
                _extension = _fileInfo.Extension.ToLower();

                Debug.WriteLine(_stream.Name);

                // Create basic properties
                _properties.Create("Date", "Date", _stream.CreatedDateTime.ToShortDateString());

                // Adds half a kilobyte before dividing, and the cast truncates, so this rounds to
                // the nearest kilobyte: 1535 bytes gives 2047/1024 = 1.999, so 1kb, while 1536
                // bytes gives exactly 2, so 2kb. FileInfo.Length throws if the .fdd file does not
                // exist, which ends construction in the catch below.
                long kilobytes = (long)((Convert.ToDouble(_fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512.0) / 1024.0);
                _properties.Create("Size", "Size", Convert.ToString(kilobytes) + "kb");
                _properties.Create("Profile", "Profile", profile);

                // If RCDLogBlock or its ConfigBlock descendant is missing, the return leaves the
                // whole constructor, so the log-block fallback is skipped and the task type stays
                // None.
                using (var reader = XmlReader.Create(rcdLogFile.FilePath))
                {                    
                    bool isHarvestTask = false;
                    string erid = null;

                    //to access child elements do read then read subtree
                    // parsing RCDLogBlock
                    if (!reader.ReadToDescendant("RCDLogBlock"))
                        return;
                    //parsing cofigblock
                    if (!reader.ReadToDescendant("ConfigBlock"))
                        return;

                    // ReadSubtree confines the loop to the ConfigBlock's contents; disposing it
                    // moves the outer reader past the ConfigBlock end.
                    using (var configBlockReader = reader.ReadSubtree())
                    {
                        while (configBlockReader.Read())
                        {
                            // Setup must come before LogTaskRegion to be read, because the loop
                            // breaks once the region is handled and erid would then stay null.
                            if (configBlockReader.Name.Equals("Setup"))
                            {
                                // erid receives the first non-empty erid attribute of a
                                // MachineType element; the same pass creates the Grower, Farm,
                                // Field and Task properties.
                                erid = ReadSetupElementGUID(configBlockReader.ReadSubtree());
                            }
                            else if (configBlockReader.Name.Equals("LogTaskRegion"))
                            {

                                isHarvestTask = ReadConfigElement(configBlockReader.ReadSubtree());
                                break;
                            }

                        }

                        // A non-harvest region is classed as Application at once, and so is a
                        // ConfigBlock with no LogTaskRegion, since isHarvestTask then stays false.
                        // A harvest with a missing or unlisted erid leaves the type None.
                        if (isHarvestTask)
                        {
                            // Matching ignores case, so only letter case may differ from these
                            // fixed identifiers; two different identifiers both map to cotton.
                            if (!string.IsNullOrEmpty(erid) && erid.Equals("{D8DCE5B0-CC8D-4C34-AFAC-27D93793BD86}", StringComparison.OrdinalIgnoreCase))
                                _majorTaskType = MajorTaskType.GrainHarvest;
                            else if (!string.IsNullOrEmpty(erid) && (erid.Equals("{574705BC-C7D5-4A07-9501-5515D02268EC}", StringComparison.OrdinalIgnoreCase)
                                || erid.Equals("{5758B5FD-F224-4344-BFAE-C219631F1006}", StringComparison.OrdinalIgnoreCase)))
                                _majorTaskType = MajorTaskType.CottonHarvest;
                            else if (!string.IsNullOrEmpty(erid) && erid.Equals("{99EDF0E0-4ABB-42D3-9798-327439A39C38}", StringComparison.OrdinalIgnoreCase))
                                _majorTaskType = MajorTaskType.ForageHarvest;
                        }
                        else
                            _majorTaskType = MajorTaskType.Application;
                    }
                }

                // Reached with None only when the scan found a harvest whose machine identifier
                // was missing or unlisted, because every other finished scan sets a type and the
                // early returns leave the constructor.
                if (_majorTaskType == MajorTaskType.None)
                {
                    if (_stream.LogBlocks.Count == 0)
                    {
                        // Spatial layers are processed only when no blocks are loaded yet, so a
                        // stream that already has blocks is not processed again.
                        var builder = new EquipmentDynamicsInfo(false, false);
                        _stream.ProcessSpatialLayers(builder);
                    }

                    if (_stream.LogBlocks.Count > 0)
                    {
                        var block = _stream.LogBlocks[0];
                        
                        if (block.ConfigBlock != null)
                        {
                            if (block.ConfigBlock.TaskRegion != null)
                            {
                                var region = block.ConfigBlock.TaskRegion;

                                // Read aggregate information
                                _properties.Create("Season", "Season", region.CropSeason.ToString());

                                // Each non-harvest operation sets Application, and the loop stops
                                // at the first dtiHarvest one. For example, an application
                                // operation followed by a grain operation ends as GrainHarvest. A
                                // harvest operation of an unlisted type keeps whatever the earlier
                                // iterations set, which is None or Application.
                                foreach (var operation in region.LogOperations)
                                {
                                    // Get the operation type.
                                    if (operation.OperationClass.ToString().Equals("dtiHarvest"))
                                    {
                                        if (operation.Type == OperationType.Forage_Harvest_OpType)
                                            _majorTaskType = MajorTaskType.ForageHarvest;
                                        else if (operation.Type == OperationType.GrainHarvest_OpType)
                                            _majorTaskType = MajorTaskType.GrainHarvest;
                                        else if (operation.Type == OperationType.Cotton_OpType)
                                            _majorTaskType = MajorTaskType.CottonHarvest;

                                        break;
                                    }
                                    else
                                        _majorTaskType = MajorTaskType.Application;

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing .fdd file or malformed XML, is only written to
                // debug output, and the object keeps whatever fields were set before it.
                Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Walks a Setup subtree, creating properties from each matching element's name attribute,
        /// and returns the first non-empty MachineType name or null. Names are matched as written,
        /// including the "rcdsetup:" prefix.
        /// </summary>
        private string ReadSetupElement(XmlReader setupReader)
        {
            string machineTypeName = null;

            while (setupReader.Read())
            {

                if (setupReader.Name.Equals("rcdsetup:Client"))
                {
                    // If the attribute is missing, MoveToAttribute returns false and the reader
                    // stays on the element, whose Value is empty, so the property is created with
                    // an empty value.
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Grower", "Grower", setupReader.Value);
                }
                else if (setupReader.Name.Equals("rcdsetup:Farm"))
                {
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Farm", "Farm", setupReader.Value);
                }
                else if (setupReader.Name.Equals("rcdsetup:Field"))
                {
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Field", "Field", setupReader.Value);
                }
                else if (setupReader.Name.Equals("rcdsetup:Task"))
                {
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Task", "Task", setupReader.Value);
                }
                else
                    if (setupReader.Name.Equals("rcdsetup:MachineType"))
                    {
                        // The else pairs with the inner if, so it runs both when a name was
                        // already captured and when the value is empty; only the first non-empty
                        // name is kept.
                        if (setupReader.MoveToAttribute("name"))
                            if ((machineTypeName == null) &&!string.IsNullOrEmpty(setupReader.Value))
                                machineTypeName = setupReader.Value;
                            else
                                Debug.WriteLine("There is no name for the MachineType element");

                    }
            }
            return machineTypeName;
        }

        /// <summary>
        /// Same walk as ReadSetupElement, but it returns the MachineType erid attribute, which the
        /// constructor compares with fixed identifiers to pick the harvest kind.
        /// </summary>
        private string ReadSetupElementGUID(XmlReader setupReader)
        {
            string erid = null;
            while (setupReader.Read())
            {

                if (setupReader.Name.Equals("rcdsetup:Client"))
                {
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Grower", "Grower", setupReader.Value);
                }
                else if (setupReader.Name.Equals("rcdsetup:Farm"))
                {
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Farm", "Farm", setupReader.Value);
                }
                else if (setupReader.Name.Equals("rcdsetup:Field"))
                {
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Field", "Field", setupReader.Value);
                }
                else if (setupReader.Name.Equals("rcdsetup:Task"))
                {
                    setupReader.MoveToAttribute("name");
                    _properties.Create("Task", "Task", setupReader.Value);
                }
                else
                    if (setupReader.Name.Equals("rcdsetup:MachineType"))
                    {
                        if (setupReader.MoveToAttribute("erid"))
                            if ((erid == null) && !string.IsNullOrEmpty(setupReader.Value))
                                erid = setupReader.Value;
                            else
                                Debug.WriteLine("There is no name for the MachineType element");

                    }
            }
            return erid;
        }

        /// <summary>
        /// The first node read is the LogTaskRegion element itself, which is where Season is
        /// created, from cropYear or else from the year of the Date property. The walk stops at the
        /// first dtOperationClass element.
        /// </summary>
        private bool ReadConfigElement(XmlReader regionReader)
        {
            bool isHarvestTask = false;
            while (regionReader.Read())
            {
                if (regionReader.Name.Equals("LogTaskRegion"))
                {
                    // Cropyear is optional, default to date in the log
                    if (regionReader.MoveToAttribute("cropYear"))
                        _properties.Create("Season", "Season", regionReader.Value);
                    else
                        _properties.Create("Season", "Season", DateTime.Parse(_properties[("Date")].Value).Year.ToString());
                }

                // Only the first dtOperationClass counts; any value other than dtiHarvest makes
                // the method return false.
                if (regionReader.Name.Equals("dtOperationClass"))
                {
                    regionReader.MoveToAttribute("value");

                    if (regionReader.Value.Equals("dtiHarvest"))
                        isHarvestTask = true;

                    break;
                }
            }
            return isHarvestTask;
        }

        public bool IsValid { get { return IsValidCore; } }

        protected abstract bool IsValidCore { get; }

        /// <summary>
        /// Value indicating the underlying implemenation is cartesian or cartographic.
        /// </summary>
        public bool Cartesian { get { return false; } }

        public string ProjectionCode { get { return "4326"; } }

        /// <summary>
        /// Gives ReadCore access to the unit factory through _UOMFactory and clears the field once
        /// ReadCore returns.
        /// </summary>
        public bool Read(ImpsUOMFactory uomFactory, IfoSummaryLoader3 loader, IfoCallBack callback, int fileIdx)
        {
            _UOMFactory = uomFactory;
            bool result = ReadCore(loader, callback, fileIdx);
            _UOMFactory = null;
            return result;
        }

        protected abstract bool ReadCore(IfoSummaryLoader3 loader, IfoCallBack callback, int fileIdx);

        public ILogStream Stream { get { return _stream; } }

        public NameValueCollection Parameters { get { return _parameters; } }

        public string Key { get { return _key; } }

        public string FullPath { get { return _fullPath; } }

        public string Folder { get { return _folder; } }

        public string Name { get { return _name; } }

        public string Extension { get { return _extension; } }

        public IfoProperties Properties { get { return _properties; } }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }
	}
}
