/*
 * Gathers the host's summary into XML documents and shape text held in memory, each queued under a
 * path relative to the output folder, and writes them only when Export is called. Each publish
 * call first resets the queue and the response through StartResponse. AddResources then builds
 * setup.fds and, when boundaries are on, one catalog per field; PublishRCDRxs follows it with
 * AddPrescriptions, which grids each region's sites into a layer file. Setup elements share the
 * _erids set, so a repeated element name and erid is written once, and every queued file is also
 * listed as a File element in the response XML that Response returns. A callback that answers
 * false to Progress stops the gathering and makes the publish call return false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using TorraNor.FODDs.eicFOD;

namespace TorraNor.FODDs.RCDPublisherInterfaces
{
    /// <summary>
    /// Writes the host's summary into a card's RCD folder, in the layout the readers read back:
    /// setup.fds (clients, farms, fields, crops with varieties, tasks, operators, machines,
    /// implements, fertilizers), per field &lt;erid&gt;\ImportExport.SpatialCatalog with the
    /// boundary's shape file, and per field &lt;erid&gt;\ExportOnly.SpatialCatalog with one
    /// prescription layer file per region. Nothing is written before Export.
    /// </summary>
    public class RCDResourcesExport : IRCDPublisher
    {
        /// <summary>
        /// Namespace of every element in setup.fds, including Area and CropVariety.
        /// </summary>
        private const string SetupNamespace = "urn:schemas-johndeere-com:Setup";
        private const string CatalogNamespace = "urn:schemas-johndeere-com:RCD:SpatialCatalog:Base";
        private const string FieldCatalogNamespace = "urn:schemas-johndeere-com:RCD:SpatialCatalog:Field";
        private const string ImportExportCatalog = "ImportExport.SpatialCatalog";
        private const string ExportOnlyCatalog = "ExportOnly.SpatialCatalog";
        private const string BoundaryFile = "Boundary.fdShape";

        /// <summary>Metres per degree of latitude (mean earth radius 6371008.8 m).</summary>
        private const double MetersPerDegree = Math.PI / 180.0 * 6371008.8;

        /// <summary>Card area units tried, in this order, for a field's reported area.</summary>
        private static readonly string[] AreaUnits = { "ha", "ac", "m2", "ft2" };

        /// <summary>
        /// Root of every relative path in _files; the response's folder attribute also shows it.
        /// </summary>
        private string _outputPath = "";
        // "<element> <erid>" of each setup element written: the first object with an erid wins.
        private HashSet<string> _erids = new HashSet<string>();
        /// <summary>
        /// Both switches default to on and have setters only; they are read by AddResources and
        /// Export.
        /// </summary>
        private bool _exportBoundaries = true;
        private bool _preserveGuidance = true;

        /// <summary>
        /// Used only by AddArea, to map the card unit names to the unit engine's units.
        /// </summary>
        private ImpsUOMFactory _UOMFactory = null;

        // What Export writes, in order: the path relative to the RCD folder and an XmlDocument or
        // the text of the file.
        private List<KeyValuePair<string, object>> _files = new List<KeyValuePair<string, object>>();
        /// <summary>
        /// Rebuilt by each StartResponse; File elements are appended by AddFile and given extra
        /// attributes by their callers and by Export.
        /// </summary>
        private XmlDocument _response = null;
        private XmlElement _responseRoot = null;

        /// <summary>
        /// outputPath is the card's RCD folder; it is created by Export when missing.
        /// </summary>
        public RCDResourcesExport(string outputPath)
        {
            // Only the path is stored here; no folder is created until Export.
            _outputPath = outputPath;
            _UOMFactory = (ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
            // Called here so Response gives a valid, empty RCDExport document before any publish
            // call.
            StartResponse();
        }

        public bool ExportBoundaries
        {
            set { _exportBoundaries = value; }
        }

        public bool PreserveGuidance
        {
            set { _preserveGuidance = value; }
        }

        public string OutputPath
        {
            get { return _outputPath; }
        }

        public string Response
        {
            get { return _response.OuterXml; }
        }

        public bool PublishRCDResources(IfoSummary3 oSummary, FODM_PublishFlags eFlags, IfoSyncFactory oSyncFactory, IfoCallBack oCallback)
        {
            // Clears files queued by an earlier publish, so Export writes only what this call
            // gathers.
            StartResponse();
            if (oCallback != null) oCallback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, 100);
            // Progress runs the full 0 to 100 here, because no prescriptions follow.
            bool bSuccess = AddResources(oSummary, oCallback, 100);
            if (oCallback != null) oCallback.EndProgress();
            return bSuccess;
        }

        public bool PublishRCDRxs(IfoSummary3 oSummary, FODM_PublishFlags eFlags, IfoSyncFactory oSyncFactory, ImpsUOMValue oGridSize, IfoCallBack oCallback)
        {
            // As in PublishRCDResources, earlier files and response attributes are dropped first.
            StartResponse();
            // The grid size in metres, whatever unit the host gave it in.
            double dCellSize = oGridSize.Convert(MPS_UOM_Units.uomMeter, 1.0,
                                                 MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
            // Written as a negated test so that NaN is rejected as well as zero and negative
            // sizes.
            if (!(dCellSize > 0))
                throw new ArgumentException("The grid size must be more than 0: " + oGridSize.Value.ToString(CultureInfo.InvariantCulture));

            // The round-trip format keeps every digit of the converted size, e.g. a 30 ft grid
            // gives 9.144.
            _responseRoot.SetAttribute("gridSize", dCellSize.ToString("R", CultureInfo.InvariantCulture));
            if (oCallback != null) oCallback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, 100);
            // Resources take the first half, prescriptions the second.
            bool bSuccess = AddResources(oSummary, oCallback, 50) && AddPrescriptions(oSummary, dCellSize, oCallback);
            if (oCallback != null) oCallback.EndProgress();
            return bSuccess;
        }

        /// <summary>
        /// Writes the gathered files. With PreserveGuidance, the AB and curved track lines of a
        /// field catalog already on the card are put into the new catalog.
        /// </summary>
        public bool Export()
        {
            // Creates the output folder and any missing parents; the per-file call below does the
            // same for erid subfolders.
            Directory.CreateDirectory(_outputPath);
            foreach (KeyValuePair<string, object> file in _files)
            {
                string sPath = Path.Combine(_outputPath, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(sPath));

                XmlNodeList lines = null;
                // The old catalog's lines are read before the new file overwrites it; after the
                // write they could no longer be taken from it.
                if (_preserveGuidance && Path.GetFileName(sPath) == ImportExportCatalog && File.Exists(sPath))
                {
                    lines = NodeKeeper.ReadLines(sPath);
                }

                XmlDocument doc = file.Value as XmlDocument;
                if (doc != null)
                {
                    // Tab-indented UTF-8 with no byte-order mark; the declaration added when the
                    // document was built is kept.
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = "\t";
                    settings.Encoding = new UTF8Encoding(false);
                    using (XmlWriter writer = XmlWriter.Create(sPath, settings))
                    {
                        doc.Save(writer);
                    }
                }
                else
                {
                    // Shape files are queued as plain strings, so anything that is not an
                    // XmlDocument is written as text.
                    File.WriteAllText(sPath, (string)file.Value, new UTF8Encoding(false));
                }

                // Only a catalog that already existed and had lines gets them back; the count is
                // put on that file's response entry.
                if (lines != null && lines.Count > 0)
                {
                    NodeKeeper.WriteLines(sPath, lines);
                    FindResponseFile(file.Key).SetAttribute("guidanceKept", lines.Count.ToString(CultureInfo.InvariantCulture));
                }
            }
            // Export returns true whenever it finishes; an IO failure surfaces as an exception,
            // not as false.
            _responseRoot.SetAttribute("written", "true");
            return true;
        }

        #region Response

        private void StartResponse()
        {
            // Files queued by an earlier publish are dropped along with the old response.
            _files.Clear();
            _response = new XmlDocument();
            _responseRoot = _response.CreateElement("RCDExport");
            _responseRoot.SetAttribute("folder", _outputPath);
            _responseRoot.SetAttribute("written", "false");
            _response.AppendChild(_responseRoot);
        }

        /// <summary>Queues a file for Export and lists it in the response.</summary>
        private XmlElement AddFile(string sRelativePath, object content)
        {
            // Queue order is write order; a path added twice is written twice, and the later
            // content remains.
            _files.Add(new KeyValuePair<string, object>(sRelativePath, content));
            XmlElement element = _response.CreateElement("File");
            // Response names use forward slashes whatever separator Path.Combine produced.
            element.SetAttribute("name", sRelativePath.Replace('\\', '/'));
            _responseRoot.AppendChild(element);
            return element;
        }

        private XmlElement FindResponseFile(string sRelativePath)
        {
            // Compares with the same slash conversion that AddFile applied, so a path built with
            // Path.Combine finds its entry.
            foreach (XmlElement element in _responseRoot.GetElementsByTagName("File"))
            {
                if (element.GetAttribute("name") == sRelativePath.Replace('\\', '/'))
                    return element;
            }
            return null;
        }

        private static bool Progress(IfoCallBack oCallback, double dValue)
        {
            // A missing callback never cancels; otherwise false from the callback means stop.
            return oCallback == null || oCallback.Progress(dValue);
        }

        #endregion

        #region Resources

        /// <summary>
        /// Gathers setup.fds and, with ExportBoundaries, every field's ImportExport catalog.
        /// Progress runs from 0 to dProgressEnd; false when the callback cancels.
        /// </summary>
        private bool AddResources(IfoSummary3 oSummary, IfoCallBack oCallback, double dProgressEnd)
        {
            // Cleared per call, so erids taken in an earlier publish do not suppress this call's
            // elements.
            _erids.Clear();
            XmlDocument setup = new XmlDocument();
            setup.AppendChild(setup.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = setup.CreateElement("Setup", SetupNamespace);
            setup.AppendChild(root);

            Dictionary<string, int> counts = new Dictionary<string, int>();
            List<IfoDomain> fields = new List<IfoDomain>();
            // Products are counted in the total but never added to nDone; the final Progress call
            // jumps to dProgressEnd. E.g. 4 domains, 2 crops, 1 task, 1 operator and 2 machines
            // give 10; with dProgressEnd 50 the domains reach 20 and the tasks and operators 40.
            int nTotal = oSummary.Domains.Count + oSummary.Crops.Count + oSummary.Tasks.Count + oSummary.Operators.Count
                         + oSummary.Machines.Count + oSummary.Products.Count;
            int nDone = 0;

            // Clients, then farms, then fields, so a parent stands before its children.
            foreach (FODM_DomainTypes eType in new FODM_DomainTypes[] { FODM_DomainTypes.FODM_DomainType_Client,
                                                                       FODM_DomainTypes.FODM_DomainType_Farm,
                                                                       FODM_DomainTypes.FODM_DomainType_Field })
            {
                // Domains are scanned once per type; a domain of any other type is never written.
                foreach (IfoDomain domain in oSummary.Domains)
                {
                    if (domain.DomainType != eType)
                        continue;
                    XmlElement element;
                    if (eType == FODM_DomainTypes.FODM_DomainType_Client)
                    {
                        // Clients are top-level elements, so no parent lookup is done for them.
                        element = AddSetupElement(root, "Client", Erid(domain.GUID, domain.Key), domain.Name);
                    }
                    else
                    {
                        element = AddSetupElement(root, eType == FODM_DomainTypes.FODM_DomainType_Farm ? "Farm" : "Field", Erid(domain.GUID, domain.Key), domain.Name);
                        // The reference is built with Erid from the parent's own GUID and key, so
                        // it equals the erid its element was given.
                        IfoDomain parent = String.IsNullOrEmpty(domain.ParentKey) ? null : oSummary.Domains[domain.ParentKey];
                        if (parent != null && element != null)
                            element.SetAttribute(eType == FODM_DomainTypes.FODM_DomainType_Farm ? "clientRef" : "farmRef", Erid(parent.GUID, parent.Key));
                    }
                    // A repeated erid returns null; the domain is skipped without a count or a
                    // progress step.
                    if (element == null)
                        continue;
                    if (eType == FODM_DomainTypes.FODM_DomainType_Field)
                    {
                        // Only fields carry an Area, and only fields get a boundary catalog later.
                        AddArea(element, domain.ReportedArea);
                        fields.Add(domain);
                    }
                    Count(counts, element.LocalName);
                    if (!Progress(oCallback, dProgressEnd * ++nDone / Math.Max(1, nTotal)))
                        return false;
                }
            }

            AddCrops(oSummary, root, counts);
            // AddCrops reports no progress of its own; its count is added in one step.
            nDone += oSummary.Crops.Count;

            foreach (IfoTask task in oSummary.Tasks)
            {
                if (AddSetupElement(root, "Task", Erid(task.GUID, task.Key), task.Name) != null)
                    Count(counts, "Task");
            }
            foreach (IfoOperator oper in oSummary.Operators)
            {
                if (AddSetupElement(root, "Operator", Erid(oper.GUID, oper.Key), oper.Name) != null)
                    Count(counts, "Operator");
            }
            // Tasks and operators share one progress step after both loops.
            nDone += oSummary.Tasks.Count + oSummary.Operators.Count;
            if (!Progress(oCallback, dProgressEnd * nDone / Math.Max(1, nTotal)))
                return false;

            // Machines and fertilizers report no progress; the final call covers them.
            AddMachines(oSummary, root, counts);
            AddFertilizers(oSummary, root, counts);

            // Each count becomes an attribute of setup.fds in the response, e.g. Field="3"
            // Crop="2".
            XmlElement response = AddFile("setup.fds", setup);
            foreach (KeyValuePair<string, int> count in counts)
                response.SetAttribute(count.Key, count.Value.ToString(CultureInfo.InvariantCulture));
            if (_exportBoundaries)
            {
                // Field catalogs are queued after setup.fds, so Export writes setup.fds first.
                foreach (IfoDomain field in fields)
                    AddFieldCatalog(field);
            }
            return Progress(oCallback, dProgressEnd);
        }

        /// <summary>
        /// Crops with the integer id of a "C:&lt;id&gt;" key, or the next free id; their varieties
        /// are the seed products whose SubType is the crop's key.
        /// </summary>
        private void AddCrops(IfoSummary3 oSummary, XmlElement root, Dictionary<string, int> counts)
        {
            // A first pass finds the highest parsed id, so generated ids start above it. E.g. keys
            // C:3, C:7 and Corn: Corn gets 8.
            int nNextId = 1;
            foreach (IfoCrop crop in oSummary.Crops)
                nNextId = Math.Max(nNextId, CropId(crop) + 1);

            foreach (IfoCrop crop in oSummary.Crops)
            {
                int id = CropId(crop);
                // A key without a parsable positive id, including "C:0", takes the next free id.
                if (id <= 0)
                    id = nNextId++;
                // The legacyId is this property's value when present, else the crop's own id.
                IfoProperty legacy = crop.Properties["DeereLegacyID"];

                // Crops do not go through AddSetupElement, so they are never skipped as duplicates
                // and have no erid.
                XmlElement element = root.OwnerDocument.CreateElement("Crop", SetupNamespace);
                element.SetAttribute("id", id.ToString(CultureInfo.InvariantCulture));
                element.SetAttribute("name", crop.Name);
                element.SetAttribute("legacyId", legacy != null ? legacy.Value : id.ToString(CultureInfo.InvariantCulture));
                root.AppendChild(element);
                Count(counts, "Crop");

                foreach (IfoProduct product in oSummary.Products)
                {
                    // A variety is a seed product whose SubType equals the crop key exactly; one
                    // product can become a variety of more than one crop only if crop keys repeat.
                    if (product.ProductType == FODM_ProductTypes.mpsProductType_Seed && product.SubType == crop.Key)
                    {
                        if (AddSetupElement(element, "CropVariety", Erid(product.GUID, product.Key), product.Name) != null)
                            Count(counts, "CropVariety");
                    }
                }
            }
        }

        private static int CropId(IfoCrop crop)
        {
            int id;
            // NumberStyles.None rejects signs and whitespace, so "C:-2" or "C: 5" give 0.
            if (crop.Key.StartsWith("C:") && Int32.TryParse(crop.Key.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out id))
                return id;
            return 0;
        }

        /// <summary>
        /// Machines and implements, and a MachineType or ImplementType for each SubType they name.
        /// </summary>
        private void AddMachines(IfoSummary3 oSummary, XmlElement root, Dictionary<string, int> counts)
        {
            Dictionary<string, string> types = new Dictionary<string, string>();
            foreach (IfoMachine machine in oSummary.Machines)
            {
                // Type keys are prefixed with the element name, so a machine and an implement with
                // the same SubType get separate type elements with different erids.
                string sType = machine.IsMachine ? "MachineType" : "ImplementType";
                if (!String.IsNullOrEmpty(machine.SubType) && !types.ContainsKey(sType + ":" + machine.SubType))
                {
                    // NameGuid is used on the prefixed text, so the same SubType gives the same
                    // type erid on every publish.
                    types.Add(sType + ":" + machine.SubType, NameGuid(sType + ":" + machine.SubType));
                    AddSetupElement(root, sType, types[sType + ":" + machine.SubType], machine.SubType);
                    Count(counts, sType);
                }
            }

            // All type elements come before any machine, so each machineTypeRef or
            // implementTypeRef points to an element already in setup.fds.
            foreach (IfoMachine machine in oSummary.Machines)
            {
                XmlElement element = AddSetupElement(root, machine.IsMachine ? "Machine" : "Implement", Erid(machine.GUID, machine.Key), machine.Name);
                if (element == null)
                    continue;
                // The dictionary lookup cannot miss: the first loop added a type for every
                // non-empty SubType.
                if (!String.IsNullOrEmpty(machine.SubType))
                    element.SetAttribute(machine.IsMachine ? "machineTypeRef" : "implementTypeRef",
                        types[(machine.IsMachine ? "MachineType:" : "ImplementType:") + machine.SubType]);
                Count(counts, element.LocalName);
            }
        }

        /// <summary>
        /// Liquid and dry fertilizers, and a FertilizerType for each SubType they name. Other
        /// forms have no material classification the card reader takes, and are left out.
        /// </summary>
        private void AddFertilizers(IfoSummary3 oSummary, XmlElement root, Dictionary<string, int> counts)
        {
            Dictionary<string, string> types = new Dictionary<string, string>();
            foreach (IfoProduct product in oSummary.Products)
            {
                // Only fertilizer products are written here; seed products appear as crop
                // varieties in AddCrops.
                if (product.ProductType != FODM_ProductTypes.mpsProductType_Fertilizer)
                    continue;

                string sClassification;
                if (product.ProductForm == FODM_ProductForms.FODM_ProductForm_Liquid)
                    sClassification = "Liquid";
                else if (product.ProductForm == FODM_ProductForms.FODM_ProductForm_Dry)
                    sClassification = "Dry";
                else
                    continue;

                // Type keys are the bare SubType; the erid text gets a "FertilizerType:" prefix. A
                // type is written just before the first fertilizer that names it.
                if (!String.IsNullOrEmpty(product.SubType) && !types.ContainsKey(product.SubType))
                {
                    types.Add(product.SubType, NameGuid("FertilizerType:" + product.SubType));
                    AddSetupElement(root, "FertilizerType", types[product.SubType], product.SubType);
                    Count(counts, "FertilizerType");
                }

                // The type was queued even if the fertilizer is then skipped as a duplicate erid.
                XmlElement element = AddSetupElement(root, "Fertilizer", Erid(product.GUID, product.Key), product.Name);
                if (element == null)
                    continue;
                element.SetAttribute("materialClassification", sClassification);
                if (!String.IsNullOrEmpty(product.SubType))
                    element.SetAttribute("fertilizerTypeRef", types[product.SubType]);
                Count(counts, "Fertilizer");
            }
        }

        /// <summary>
        /// The reported area in the first card area unit the unit engine maps to its unit, else
        /// converted to hectares.
        /// </summary>
        private void AddArea(XmlElement field, ImpsUOMValue area)
        {
            if (area == null)
                return;
            string sUnit = null;
            // Tries ha, ac, m2 and ft2 in order and keeps the first that maps to the area's own
            // unit, so the value is written unconverted.
            foreach (string sCardUnit in AreaUnits)
            {
                if (_UOMFactory.DeereUOMToTorraNor(sCardUnit) == area.Unit)
                {
                    sUnit = sCardUnit;
                    break;
                }
            }
            double dValue = area.Value;
            // No card unit matched: the value is converted to hectares and labelled ha.
            if (sUnit == null)
            {
                sUnit = AreaUnits[0];
                dValue = area.Convert(_UOMFactory.DeereUOMToTorraNor(sUnit), 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
            }
            XmlElement element = field.OwnerDocument.CreateElement("Area", SetupNamespace);
            element.SetAttribute("value", dValue.ToString("R", CultureInfo.InvariantCulture));
            element.SetAttribute("sourceUOM", sUnit);
            field.AppendChild(element);
        }

        /// <summary>
        /// The field's ImportExport catalog: its Boundary, with one "ring" shape per WKT ring in
        /// the shape file, or no items when the field has no boundary.
        /// </summary>
        private void AddFieldCatalog(IfoDomain field)
        {
            string sErid = Erid(field.GUID, field.Key);
            XmlDocument catalog = NewCatalog(false);
            // FirstChild is the SpatialItems element; NewCatalog gives the root no other child.
            XmlNode items = catalog.DocumentElement.FirstChild;

            List<string> rings = WktRings(field.BoundaryWKT);
            XmlElement response = null;
            // A field without rings still gets an empty catalog, which replaces any catalog on the
            // card with one that lists no items.
            if (rings.Count > 0)
            {
                StringBuilder shape = new StringBuilder();
                shape.Append("# Boundary of ").Append(field.Name).Append('\n');
                // Coordinates are written as degrees, x then y, as they appear in the WKT.
                shape.Append("units arcdeg arcdeg\n");
                foreach (string ring in rings)
                {
                    shape.Append("ring\n");
                    // Each comma-separated point is split on whitespace and only its first two
                    // numbers are kept, so "10.5 59.2 30" writes "10.5 59.2".
                    foreach (string point in ring.Split(','))
                    {
                        string[] xy = point.Trim().Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        shape.Append(Number(Double.Parse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture))).Append(' ');
                        shape.Append(Number(Double.Parse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture))).Append('\n');
                    }
                }
                XmlElement boundary = catalog.CreateElement("Boundary", CatalogNamespace);
                boundary.SetAttribute("fileName", BoundaryFile);
                items.AppendChild(boundary);
                // The catalog entry is queued before the shape file; the response lists the
                // boundary file name and the ring count.
                response = AddFile(Path.Combine(sErid, ImportExportCatalog), catalog);
                response.SetAttribute("boundary", BoundaryFile);
                AddFile(Path.Combine(sErid, BoundaryFile), shape.ToString()).SetAttribute("rings", rings.Count.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                AddFile(Path.Combine(sErid, ImportExportCatalog), catalog);
            }
        }

        /// <summary>
        /// The text of each innermost bracket pair of a WKT polygon or multipolygon: one ring each.
        /// </summary>
        private static List<string> WktRings(string sWkt)
        {
            List<string> rings = new List<string>();
            if (String.IsNullOrEmpty(sWkt))
                return rings;
            // Each '(' moves the start, so only the innermost pair counts; a ')' right after
            // another ')' finds nOpen at -1 and adds nothing.
            int nOpen = -1;
            for (int i = 0; i < sWkt.Length; i++)
            {
                if (sWkt[i] == '(')
                {
                    nOpen = i;
                }
                else if (sWkt[i] == ')')
                {
                    // E.g. "POLYGON((0 0,1 0,1 1),(2 2,3 3,2 3))" gives two rings, "0 0,1 0,1 1"
                    // and "2 2,3 3,2 3"; "()" gives none because of the Trim test.
                    if (nOpen >= 0 && sWkt.Substring(nOpen + 1, i - nOpen - 1).Trim().Length > 0)
                        rings.Add(sWkt.Substring(nOpen + 1, i - nOpen - 1));
                    nOpen = -1;
                }
            }
            return rings;
        }

        /// <summary>The new element, or null when an element of that name already has the erid.</summary>
        private XmlElement AddSetupElement(XmlElement parent, string sName, string sErid, string sText)
        {
            // The key joins element name and erid, so one erid may appear under different element
            // names but only once under each.
            if (!_erids.Add(sName + " " + sErid))
                return null;
            XmlElement element = parent.OwnerDocument.CreateElement(sName, SetupNamespace);
            element.SetAttribute("erid", sErid);
            // A null name is written as an empty attribute rather than leaving it out.
            element.SetAttribute("name", sText ?? "");
            parent.AppendChild(element);
            return element;
        }

        private static void Count(Dictionary<string, int> counts, string sName)
        {
            int n;
            // A missing name leaves n at 0, so its first count is 1.
            counts.TryGetValue(sName, out n);
            counts[sName] = n + 1;
        }

        #endregion

        #region Prescriptions

        /// <summary>
        /// One prescription layer per region with sites, in its field's ExportOnly catalog. The
        /// sites of a field's regions share one grid of square cells dCellSize metres wide, from
        /// the south-west corner of those sites, in degrees scaled at their middle latitude. A
        /// cell's rate is the mean of its sites' first sensor-use value; sites without one, or
        /// marked missing, are left out. Progress runs from 50 to 100; false when the callback cancels.
        /// </summary>
        private bool AddPrescriptions(IfoSummary3 oSummary, double dCellSize, IfoCallBack oCallback)
        {
            // The regions of each field, in the summary's order.
            List<string> fieldOrder = new List<string>();
            // Regions without a field are skipped; they still enlarge the divisor of the progress
            // fraction, and the final call jumps to 100.
            Dictionary<string, List<IfoRegion>> fieldRegions = new Dictionary<string, List<IfoRegion>>();
            foreach (IfoRegion region in oSummary.Regions)
            {
                if (region.Field == null)
                    continue;
                string sErid = Erid(region.Field.GUID, region.Field.Key);
                if (!fieldRegions.ContainsKey(sErid))
                {
                    fieldOrder.Add(sErid);
                    fieldRegions.Add(sErid, new List<IfoRegion>());
                }
                fieldRegions[sErid].Add(region);
            }

            int nDone = 0;
            foreach (string sErid in fieldOrder)
            {
                // The bounds cover the rated sites of all of a field's regions, so the field's
                // layers share one grid origin; no east bound is needed, as columns count from the
                // west.
                double dMinX = Double.MaxValue, dMinY = Double.MaxValue, dMaxY = Double.MinValue;
                foreach (IfoRegion region in fieldRegions[sErid])
                {
                    foreach (IfoSite site in region.Sites)
                    {
                        if (HasRate(site))
                        {
                            dMinX = Math.Min(dMinX, site.X);
                            dMinY = Math.Min(dMinY, site.Y);
                            dMaxY = Math.Max(dMaxY, site.Y);
                        }
                    }
                }
                // Cell width in degrees of latitude; the longitude width is widened by 1/cos of
                // the middle latitude. E.g. 10 m at 60° is about 0.0000899° by 0.0001799°.
                double dCellY = dCellSize / MetersPerDegree;
                double dCellX = dCellSize / (MetersPerDegree * Math.Cos((dMinY + dMaxY) / 2.0 * Math.PI / 180.0));

                XmlDocument catalog = NewCatalog(true);
                XmlNode items = catalog.DocumentElement.FirstChild;
                int nLayers = 0;
                foreach (IfoRegion region in fieldRegions[sErid])
                {
                    // Sum and count of each cell, by row (south to north), then column.
                    SortedDictionary<long, double[]> cells = new SortedDictionary<long, double[]>();
                    foreach (IfoSite site in region.Sites)
                    {
                        if (!HasRate(site))
                            continue;
                        // Every rated site lies at or above the field minimum, so rows and columns
                        // start at 0.
                        long nRow = (long)Math.Floor((site.Y - dMinY) / dCellY);
                        long nColumn = (long)Math.Floor((site.X - dMinX) / dCellX);
                        // The row takes the high 32 bits and the column the low 32, e.g. row 2,
                        // column 5 gives 2·2^32+5.
                        long nCell = (nRow << 32) | nColumn;
                        double[] sum;
                        if (!cells.TryGetValue(nCell, out sum))
                        {
                            sum = new double[2];
                            cells.Add(nCell, sum);
                        }
                        // Only the first sensor value is used as the rate; sum[1] counts the sites
                        // averaged.
                        sum[0] += site.SensorValues[0];
                        sum[1]++;
                    }

                    // A region with no rated sites gets no file and uses no layer number.
                    if (cells.Count > 0)
                    {
                        nLayers++;
                        // Layer numbers count per field, so each field's folder starts again at
                        // Rx_1.fdRx.
                        string sFile = "Rx_" + nLayers.ToString(CultureInfo.InvariantCulture) + ".fdRx";
                        XmlDocument layer = new XmlDocument();
                        layer.AppendChild(layer.CreateXmlDeclaration("1.0", "utf-8", null));
                        XmlElement layerRoot = layer.CreateElement("PrescriptionLayer");
                        layer.AppendChild(layerRoot);
                        foreach (KeyValuePair<long, double[]> cell in cells)
                        {
                            // The key is split back into row and column to give the cell's
                            // south-west corner.
                            double dSouth = dMinY + (cell.Key >> 32) * dCellY;
                            double dWest = dMinX + (cell.Key & 0xFFFFFFFFL) * dCellX;
                            XmlElement element = layer.CreateElement("Cell");
                            // The cell rate is the mean, e.g. two sites of 100 and 120 give 110.
                            element.SetAttribute("rate", Number(cell.Value[0] / cell.Value[1]));
                            // The corners go south-west, north-west, north-east, south-east, and
                            // the ring is not closed.
                            AddPoint(element, dSouth, dWest);
                            AddPoint(element, dSouth + dCellY, dWest);
                            AddPoint(element, dSouth + dCellY, dWest + dCellX);
                            AddPoint(element, dSouth, dWest + dCellX);
                            layerRoot.AppendChild(element);
                        }

                        // The rcdscfld prefix matches the declaration NewCatalog puts on the root
                        // of an ExportOnly catalog.
                        XmlElement entry = catalog.CreateElement("rcdscfld", "PrescriptionLayer", FieldCatalogNamespace);
                        entry.SetAttribute("id", region.Key);
                        entry.SetAttribute("fileName", sFile);
                        items.AppendChild(entry);

                        XmlElement response = AddFile(Path.Combine(sErid, sFile), layer);
                        response.SetAttribute("region", region.Key);
                        response.SetAttribute("cells", cells.Count.ToString(CultureInfo.InvariantCulture));
                    }
                    // Prescriptions fill 50 to 100 in steps per region, e.g. 4 regions give 62.5,
                    // 75, 87.5 and 100.
                    if (!Progress(oCallback, 50.0 + 50.0 * ++nDone / Math.Max(1, oSummary.Regions.Count)))
                        return false;
                }

                // A field none of whose regions gave a layer gets no ExportOnly catalog.
                if (nLayers > 0)
                    AddFile(Path.Combine(sErid, ExportOnlyCatalog), catalog).SetAttribute("layers", nLayers.ToString(CultureInfo.InvariantCulture));
            }
            return Progress(oCallback, 100);
        }

        private static bool HasRate(IfoSite site)
        {
            // A site counts only when its state is not mpsNotAvailable and its first value, X and
            // Y are all numbers.
            return site.State != FODM_MappableStates.mpsNotAvailable && site.SensorValues != null && site.SensorValues.Length > 0 && !Double.IsNaN(site.SensorValues[0])
                   && !Double.IsNaN(site.X) && !Double.IsNaN(site.Y);
        }

        private static void AddPoint(XmlElement cell, double dLat, double dLon)
        {
            XmlElement point = cell.OwnerDocument.CreateElement("Point");
            point.SetAttribute("lat", Number(dLat));
            point.SetAttribute("lon", Number(dLon));
            cell.AppendChild(point);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A SpatialCatalog with its SpatialItems in the default namespace, and the rcdscfld
        /// prefix declared for an ExportOnly catalog.
        /// </summary>
        private static XmlDocument NewCatalog(bool exportOnly)
        {
            XmlDocument catalog = new XmlDocument();
            catalog.AppendChild(catalog.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = catalog.CreateElement("SpatialCatalog", CatalogNamespace);
            // Declares the prefix as an attribute on the root, so prefixed layer entries serialize
            // under it.
            if (exportOnly)
                root.SetAttribute("xmlns:rcdscfld", FieldCatalogNamespace);
            catalog.AppendChild(root);
            root.AppendChild(catalog.CreateElement("SpatialItems", CatalogNamespace));
            return catalog;
        }

        /// <summary>
        /// The card erid of a host object: its GUID, else its key, when that is a Guid; else a Guid
        /// made from the key's text, so the same key always gives the same erid.
        /// </summary>
        private static string Erid(string sGUID, string sKey)
        {
            Guid id;
            // GUID wins over key; a parsed Guid is rewritten in the standard lowercase hyphenated
            // form, so different spellings of one Guid give the same erid.
            if (Guid.TryParse(sGUID ?? "", out id) || Guid.TryParse(sKey ?? "", out id))
                return id.ToString();
            // Neither text parses as a Guid, so the key's text is hashed into one.
            return NameGuid(sKey ?? "");
        }

        private static string NameGuid(string sText)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The 16-byte MD5 hash of the UTF-8 text fills a Guid exactly, so equal text
                // always gives the same Guid.
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(sText))).ToString();
            }
        }

        private static string Number(double dValue)
        {
            // Round-trip format in the invariant culture: a dot decimal separator and no digits
            // lost.
            return dValue.ToString("R", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
