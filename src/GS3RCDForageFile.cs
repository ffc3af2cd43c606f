/*
 * Reads a logged forage-harvest data stream and loads it into a summary loader as farm and field
 * domains, a machine with sensors, a commodity product, and logging regions made of point sites.
 * ReadCore imports the stream and sets up the status-transition and delay filter from parameters.
 * It then counts shapes over all blocks for progress and calls ReadHarvest for each block that has
 * a forage harvest operation; the stream is released afterwards. ReadHarvest gathers setup data,
 * writes device properties, picks or merges a region and adds one site per point shape. GetMachine
 * registers the machine under one fixed key; ReadHarvest relies on the order in which it adds four
 * sensors. The shape counter and the region key list carry state from block to block within one
 * read.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Specialized;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using log4net;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.EIC.SpatialTools;
using System.Collections.Generic;

using JohnDeere.RepresentationSystem;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.VRS;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Empty interface listed on the class below beside IfoFile; it declares no members of its own.
    /// </summary>
    public interface _GS3RCDForageFile
    {
    }

    /// <summary>
    /// The fixed GUID and ProgId identify the class to COM, and AutoDispatch gives it a
    /// dispatch-only class interface, so COM clients bind to its public members by name at run
    /// time.
    /// </summary>
    [Guid("644F9E1F-5E9D-4bbf-89A1-69AFA8C9F41B"),
    ProgId("eicFOD.GS3RCDForageFile"),
    ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class GS3RCDForageFile : RCDBaseFile, IfoFile, _GS3RCDForageFile
    {
        // Shapes counted for progress so far in this file, over all its blocks.
        private Int64 _shapesRead = 0;

        /// <summary>
        /// Internal, so only code in this assembly creates instances; all three arguments go to the
        /// RCDBaseFile constructor and nothing else is set here.
        /// </summary>
        internal GS3RCDForageFile(ILogStream stream, NameValueCollection parameters, String profile)
            : base(stream, parameters, profile)
        {
        }

        protected override Boolean IsValidCore
        {
            // A file is valid for this reader only when its major task type is forage harvest; any
            // other task type makes it invalid.
            get { return (_majorTaskType == MajorTaskType.ForageHarvest); }
        }

        /// <summary>
        /// Returns true when every harvest block was read and the progress callback never asked to
        /// stop; false after any exception or a stop request. Blocks are read in stream order, and
        /// a false result from one block skips all later blocks.
        /// </summary>
        protected override Boolean ReadCore(IfoSummaryLoader3 loader, IfoCallBack callback, Int32 fileIdx)
        {
            Boolean retValue = true;
            try
            {
                // The stream is imported inside the try, so the Release in the finally block runs
                // even when a later parameter or block step throws.
                _stream.Import();

                Boolean filterStatus = false;
                // The parameter must be present: NameValueCollection.Get returns null for a
                // missing key, the Equals call on it then throws, and the catch below turns that
                // into a false result. The same holds for the other parameters read here.
                if (_parameters.Get("UseStatusTransitionFilter").Equals("true", StringComparison.OrdinalIgnoreCase))
                    filterStatus = true;
                // Only the first constructor argument follows UseStatusTransitionFilter; the
                // second is always false here.
                EquipmentDynamicsInfo filter = new EquipmentDynamicsInfo(filterStatus, false);

                if (filterStatus)
                {
                    Int32 statusOnDelay = 0;
                    // TryParse leaves 0 when the text does not parse, and the value is scaled by
                    // 1000 before it is stored; e.g. "3" becomes 3000 and "abc" becomes 0.
                    Int32.TryParse(_parameters.Get("StatusOnTransitionDelay").ToString(), out statusOnDelay);
                    filter.StatusOnTransitionDelay = statusOnDelay * 1000;

                    Int32 statusOffDelay = 0;
                    Int32.TryParse(_parameters.Get("StatusOffTransitionDelay").ToString(), out statusOffDelay);
                    filter.StatusOffTransitionDelay = statusOffDelay * 1000;
                }

                // Unlike the status delays, the yield and moisture overrides are set whether or
                // not the filter is on, and they are stored without scaling; e.g. "4" stays 4.
                Int32 yieldDelay = 0;
                Int32.TryParse(_parameters.Get("OverrideYieldDelay").ToString(), out yieldDelay);
                filter.OverrideYieldDelay = yieldDelay;

                Int32 moistureDelay = 0;
                Int32.TryParse(_parameters.Get("OverrideMoistureDelay").ToString(), out moistureDelay);
                filter.OverrideMoistureDelay = moistureDelay;

                // If processing with the filter throws anything, the layers are processed again
                // with the no-argument overload, so filter settings are dropped rather than
                // failing the read.
                try { _stream.ProcessSpatialLayers(filter); }
                catch { _stream.ProcessSpatialLayers(); }

                // Shared by every block of this read; when MergeRegions is on it maps a region key
                // to the first region ID seen for it, so later blocks with the same key load into
                // that region.
                SortedList regionKeys = new SortedList();

                // Writes the class name of every operation in every block to debug output; it
                // changes no state.
                foreach (ILogBlock block in _stream.LogBlocks)
                {
                    ILogTaskRegion taskRegion = block.ConfigBlock.TaskRegion;
                    foreach (ILogOperation operation in taskRegion.LogOperations)
                    {
                        System.Diagnostics.Debug.WriteLine(operation.OperationClass.ToString());
                    }
                }

                // Total shapes over all blocks, harvest or not, used as the progress denominator;
                // e.g. blocks with 300 and 100 shapes give 400.
                Int64 recordCount = 0;
                foreach (ILogBlock block in _stream.LogBlocks)
                {
                    ILogTaskRegion taskRegion = block.ConfigBlock.TaskRegion;
                    ILogTaskRegionSpatialShapeLayer shapeLayer = taskRegion.SpatialLayer;
                    recordCount += block.ConfigBlock.TaskRegion.SpatialLayer.ShapeCount;
                }
                // Starts the file-wide shape count at 0 for this read; ReadHarvest continues it
                // from block to block.
                _shapesRead = 0;

                Boolean doHarvest = false;
                // Only blocks with an operation of class dtiHarvest and type
                // Forage_Harvest_OpType are read.
                // doHarvest is reset for each block so a previous match does not carry over.
                foreach (ILogBlock block in _stream.LogBlocks)
                {
                    doHarvest = false;
                    ILogTaskRegion taskRegion = block.ConfigBlock.TaskRegion;

                    foreach (ILogOperation operation in taskRegion.LogOperations)
                    {
                        // Both tests must hold: the class name must equal "dtiHarvest" exactly
                        // (ordinal, case-sensitive) and the type must be forage harvest. The first
                        // match ends the scan.
                        if (operation.OperationClass.ToString().Equals("dtiHarvest"))
                            if (operation.Type == OperationType.Forage_Harvest_OpType)
                            {
                                doHarvest = true;
                                break;
                            }
                    }

                    if (doHarvest)
                    {
                        // Every harvest block gets the same recordCount and regionKeys, so
                        // progress and region merging span the whole file.
                        retValue = ReadHarvest(callback, fileIdx, recordCount, loader, block, regionKeys);
                    }

                    // A block without a harvest operation leaves retValue as it was; a false
                    // result from ReadHarvest stops the remaining blocks.
                    if (!retValue)
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the read with false; only its message goes to debug output.
                System.Diagnostics.Debug.WriteLine(e.Message);
                retValue = false;
            }
            finally
            {
                // Runs after success, failure or a stop request alike, so the stream imported
                // above is always released.
                _stream.Release();
            }
            return retValue;
        }

        /// <summary>
        /// Reads one block: collects setup data and calibrations, registers domains and the
        /// commodity product, and writes device properties. It then chooses or merges a region,
        /// binds the sensor values to it and adds one site per point shape. It returns false on any
        /// exception or when the progress callback returns false.
        /// </summary>
        private Boolean ReadHarvest(IfoCallBack callback, Int32 fileIdx, Int64 recordCount, IfoSummaryLoader3 loader, ILogBlock logBlock, SortedList regionKeys)
        {
            Boolean retValue = true;

            FODM_MappableStates state = FODM_MappableStates.mpsMappable;
            // harvesting starts true and changes only when a wet-mass yield column has a value on
            // a shape, so otherwise it keeps its value from the previous shape.
            bool harvesting = true;

            Double lastTime = 0;
            Double lastLatitude = 0;
            Double lastLongitude = 0;
            Int16 lastHeading = 0;

            // Local copy of the file-wide shape count; it is written back to _shapesRead only when
            // the shape loop ends without an exception.
            Int64 recordControl = _shapesRead;

            // Unit holders reused for every site; each shape's values are loaded into these same
            // objects before AddFCDSite.
            ImpsUOMValue duration = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
            ImpsUOMValue distance = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue elev = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone);
            ImpsUOMValue swathWidth = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);

            // These four holders are replaced below by the region's sensor-use values, so the
            // loads in the shape loop go to those sensor uses.
            ImpsUOMValue massFlow = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
            ImpsUOMValue moistureFlow = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);
            ImpsUOMValue lengthOfCutFlow = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue inoculantDosingFlow = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone);

            String varietyName = "";

            String loadNumber = "";
            String loadName = "";
            String loadDestination = "";

            String cropName = "";

            IfoDomain domain = null;
            IfoDomain field = null;
            ICrop crop = null;
            ICropVariety variety = null;
            IfoProduct harvestProduct = null;

            // Site times are seconds since this date; e.g. a shape at 1970-01-02 00:00 gets 86400.
            DateTime referenceDate = new DateTime(1970, 1, 1);

            try
            {
                ISetup setup = logBlock.ConfigBlock.Setup;
                // Uses the first machine in the setup, or null when there is none, in which case
                // GetMachine uses its default name.
                IfoMachine machine = GetMachine(loader, setup.Machines.Count > 0 ? setup.Machines[0] : null);

                ILogTaskRegion region = logBlock.ConfigBlock.TaskRegion;

                Double grainCalibration = 0;
                Double moistureCalibration = 0;

                String serialNumber = "N/A";
                if (setup.Machines.Count > 0)
                    serialNumber = setup.Machines[0].SerialNumber.Trim().Length > 0 ? setup.Machines[0].SerialNumber : setup.Machines[0].Name;

                String grower = "";
                // Only the first client is used as grower; with no clients the grower is empty.
                if (setup.Clients.Count > 0)
                    grower = setup.Clients[0].Name;

                // Load, variety, crop, product and calibration values are overwritten by each
                // operation in turn, so the last operation that sets one decides it for the block.
                foreach (ILogOperation operation in region.LogOperations)
                {
                    if (!retValue)
                        break;

                    if (operation.Load != null)
                    {
                        // An operation without a load keeps the values from an earlier one; the
                        // destination is kept from before when this load has none.
                        loadNumber = operation.Load.Number.ToString();
                        loadName = operation.Load.Name.ToString();
                        if (operation.Load.LoadDestination != null)
                            loadDestination = operation.Load.LoadDestination.Name.ToString();
                    }
                    else
                        System.Diagnostics.Debug.WriteLine("Load = NULL");
                    System.Diagnostics.Debug.WriteLine("LoadNumber: " + loadNumber);


                    // Chemical and fertilizer products are passed over; only an operation with a
                    // crop variety sets the variety, crop and harvest product.
                    if (operation.Product is IChemical)
                    {
                    }
                    else if (operation.Product is IFertilizer)
                    {
                    }
                    else if (operation.CropVariety != null)
                    {
                        variety = operation.CropVariety;
                        if (variety != null)
                            varietyName = variety.Name;

                        crop = operation.Crop;

                        // crop is taken from the operation, not from the variety, and must be
                        // non-null here for its Name and ID to be read.
                        cropName = crop.Name;
                        
                        // Products are keyed "com" plus the crop ID, so each crop gets one
                        // commodity product per summary; e.g. crop ID 42 is looked up and later
                        // stored as "com42".
                        harvestProduct = loader.Summary.Products["com" + crop.ID.ToString()];
                        if (harvestProduct == null)
                        {
                            ImpsCommodityUOM commUOM = null;

                            // Without a crop weight, the commodity is mass over mass with a
                            // payable moisture of 1 when none is given. With a weight, the
                            // set-mass form uses a factor of 2000 and the same payable
                            // moisture of 1 when none is given.
                            if (crop.Weight == null)
                            {
                                commUOM = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound,
                                        _UOMFactory.Convert(1, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor("lb1lb-1"), MPS_UOM_Units.uomNone), _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound)),
                                        crop.StandardPayableMoisture == null ? 1 : crop.StandardPayableMoisture.SourceValue, true, false);
                            }
                            else
                            {
                                commUOM = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomShortTon,
                                _UOMFactory.Convert(2000.0, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor("lb2000ton-1"), MPS_UOM_Units.uomNone), _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomShortTon)),
                                crop.StandardPayableMoisture == null ? 1 : crop.StandardPayableMoisture.SourceValue, true, false);
                            }

                            // Adds the product under the same key the lookup used, so a later
                            // operation or block with this crop finds it instead of adding it
                            // again.
                            harvestProduct = loader.AddProductEx("com" + crop.ID.ToString(), crop.Name, "",
                                (ImpsUOM)commUOM, FODM_ProductTypes.mpsProductTypeCommodity, FODM_ProductForms.FODM_ProductForm_Unknown,
                                null);
                        }
                    }

                    // A meter counts only when its measured element and column exist; a later
                    // matching meter overwrites an earlier calibration.
                    foreach (IMeter meter in operation.Meters)
                    {
                        if (meter.MeasuredElement != null)
                        {
                            IMeasuredElement measuredElement = meter.MeasuredElement;
                            if (measuredElement.VRColumn != null)
                            {
                                System.Diagnostics.Debug.WriteLine(measuredElement.VRColumn.RepresentationDomainId);
                                if (measuredElement.VRColumn.RepresentationDomainId == "vrYieldWetMassForage")
                                    grainCalibration = measuredElement.Calibration;
                                else if (measuredElement.VRColumn.RepresentationDomainId == "vrHarvestMoisture")
                                    moistureCalibration = measuredElement.Calibration;
                            }
                        }
                    }

                    // Negative calibrations are clamped after each operation; e.g. -3 becomes 0
                    // while 2.5 stays.
                    if (grainCalibration < 0)
                        grainCalibration = 0;
                    if (moistureCalibration < 0)
                        moistureCalibration = 0;
                }

                IfoDomain farm = null;
                field = null;
                if (logBlock.ConfigBlock.Setup.Fields != null)
                {
                    foreach (IFarm f in logBlock.ConfigBlock.Setup.Farms)
                    {
                        // Every farm is added as a domain before the fields, so each field below
                        // can name its farm's ID as parent.
                        farm = loader.AddDomain(f.ID.ToString(), f.Name, FODM_DomainTypes.FODM_DomainType_Farm,
                            "", "");
                    }

                    foreach (IField f in logBlock.ConfigBlock.Setup.Fields)
                    {
                        // field ends up as the last field added here, but is replaced just below
                        // when the setup has any fields.
                        field = loader.AddDomain(f.ID.ToString(), f.Name, FODM_DomainTypes.FODM_DomainType_Field,
                            f.Farm.ID.ToString(), "");
                    }

                    if (logBlock.ConfigBlock.Setup.Fields.Count > 0)
                    {
                        // The region is bound to the first field in the setup, looked up by ID in
                        // the summary's domains.
                        IField f = logBlock.ConfigBlock.Setup.Fields[0];
                        field = loader.Summary.Domains[f.ID.ToString()];
                    }
                }

                // With IgnoreLoads on, the load number is cleared; otherwise a blank load number
                // falls back to the variety name. Either way the result feeds the region key
                // below.
                if (_parameters.Get("IgnoreLoads").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    loadNumber = "";
                }
                else if (loadNumber.Length == 0)
                    loadNumber = varietyName;

                // Device properties describe this block; a later block updates the same property
                // names again.
                loader.UpdateDeviceProperty("SerialNumber", serialNumber);
                loader.UpdateDeviceProperty("Grower", grower);

                // Farm and Field come from this file's Properties, not from the setup domains
                // above, and must exist there.
                loader.UpdateDeviceProperty("Farm", Properties["Farm"].Value);
                loader.UpdateDeviceProperty("Field", Properties["Field"].Value);

                loader.UpdateDeviceProperty("Commodity", cropName);
                loader.UpdateDeviceProperty("Variety", varietyName);

                // N0 rounds to a whole number with the current culture's group separators; e.g.
                // 1234.6 becomes "1,235" under an English culture.
                loader.UpdateDeviceProperty("GrainCalibration", grainCalibration.ToString("N0"));
                loader.UpdateDeviceProperty("MoistureCalibration", moistureCalibration.ToString("N0"));

                loader.UpdateDeviceProperty("Load", loadName);
                loader.UpdateDeviceProperty("LoadNumber", loadNumber);
                // Prefers the variety name; with no variety it shows the load number.
                loader.UpdateDeviceProperty("LoadVar", varietyName.Length > 0 ? varietyName : loadNumber);

                loader.UpdateDeviceProperty("Filename", Name);
                loader.UpdateDeviceProperty("Destination", loadDestination);

                // Joins stream name, farm, field, crop, variety and load number with "|"; e.g.
                // "s|F1|North|Corn||7". Two blocks with equal parts get the same key.
                String regionKey = _stream.Name + "|" + Properties["Farm"].Value + "|" + Properties["Field"].Value + "|" + cropName + "|" + varietyName + "|" + loadNumber;
                String regionID = "";
                // With MergeRegions on, the first block with a key supplies the region ID and
                // later blocks with that key reuse it; otherwise each block uses its own task
                // region ID.
                if (_parameters.Get("MergeRegions").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    regionID = (String)regionKeys[regionKey];
                    if (regionID == null)
                    {
                        regionID = region.ID.ToString();
                        regionKeys.Add(regionKey, regionID);
                    }
                }
                else
                {
                    regionID = region.ID.ToString();
                }

                // Properties["Task"] may be absent, in which case the region is named "Unknown
                // Task".
                IfoRegionLoader regionLoader = loader.GetRegion(regionID, (int)FODM_RegionTypes.FODM_RTYPE_LOGGING, field, (Properties["Task"] == null ? "Unknown Task" : Properties["Task"].Value));

                // A region with no machine use is new: the machine, product use and container link
                // are added only here, so a merged region visited again does not add them twice.
                if (regionLoader.Region.MachineUses.Count == 0)
                {
                    regionLoader.AddMachineUse(machine, null, "", true);

                    // Sensor uses 1 to 4 are read in the order GetMachine adds the sensors: mass
                    // flow, moisture, length of cut, inoculant dosing.
                    massFlow = regionLoader.Region.SensorUses[1].Value;
                    moistureFlow = regionLoader.Region.SensorUses[2].Value;
                    lengthOfCutFlow = regionLoader.Region.SensorUses[3].Value;
                    inoculantDosingFlow = regionLoader.Region.SensorUses[4].Value;

                    IfoProductUse productUse = regionLoader.AddProductUse(harvestProduct);

                    IfoContainerUse containerUse = regionLoader.Region.ContainerUses[1];

                    // Links the harvest product to the first container use, the tank added in
                    // GetMachine.
                    regionLoader.LinkProductToContainer(productUse, containerUse, 1);
                }
                else
                {
                    // A region already set up only needs its sensor values rebound to this block's
                    // holders.
                    massFlow = regionLoader.Region.SensorUses[1].Value;
                    moistureFlow = regionLoader.Region.SensorUses[2].Value;
                    lengthOfCutFlow = regionLoader.Region.SensorUses[3].Value;
                    inoculantDosingFlow = regionLoader.Region.SensorUses[4].Value;
                }

                // The cursor is reset so the loop starts at the first shape of this block's layer.
                region.SpatialLayer.ResetShapeCursor();
                while (region.SpatialLayer.MoveToNextShape() && retValue)
                {
                    if (callback != null)
                    {
                        // The counter is post-incremented and goes on from the earlier blocks, so
                        // the callback fires on the 1st, 101st, 201st shape read from the file and
                        // so on; a false return from Progress stops this loop and, through
                        // ReadCore, every remaining block.
                        if (recordControl++ % 100 == 0)
                        {
                            // Integer division of Int64 values: with recordCount 400, the 101st
                            // shape gives recordControl 101 and 10100 / 400 = 25, so progress is
                            // fileIdx + 25.
                            Double progress = fileIdx + (recordControl * 100) / recordCount;
                            retValue = callback.Progress(progress);
                        }
                    }

                    // Each shape starts mappable; a missing meter value or not harvesting lowers
                    // it below.
                    state = FODM_MappableStates.mpsMappable;

                    // Sum of recording section widths for this shape; it stays 0 when no yield
                    // column has a value.
                    Double workingWidth = 0;

                    foreach (ILogOperation operation in region.LogOperations)
                    {
                        foreach (IMeter meter in operation.Meters)
                        {
                            if (meter.HasRates)
                            {
                                // Rate values come from the variable-representation column when
                                // its spatial value is present; otherwise the defined-type column
                                // is checked.
                                if (meter.MeasuredElement.VRColumn != null && meter.MeasuredElement.VRSpatialColumn.Value != null)
                                {
                                    {
                                        VariableRepresentationColumn vrColumn = meter.MeasuredElement.VRSpatialColumn;

                                        ISpatialValueRepresentationNumber spatialValue = (ISpatialValueRepresentationNumber)meter.MeasuredElement.VRSpatialColumn.Value;

                                        if (vrColumn.RepresentationDomainId.Equals("vrYieldWetMassForage"))
                                        {
                                            harvesting = false;
                                            foreach (ISection section in meter.Sections)
                                            {
                                                if (section.RecordingState == RecordingState.On)
                                                {
                                                    harvesting = true;
                                                    // Each recording section adds a tenth of its width's
                                                    // source value; e.g. two sections at 3000 give 600,
                                                    // later loaded as centimeters.
                                                    workingWidth = workingWidth + (section.Width.SourceValue / 10.0);
                                                }
                                            }

                                            if (null != spatialValue.Value)
                                            {
                                                // A missing value is loaded as 0 and marks the site
                                                // not available rather than skipping it; the other
                                                // three columns follow the same rule.
                                                massFlow.LoadValue(spatialValue.Value.SourceValue, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
                                            }
                                            else
                                            {
                                                massFlow.LoadValue(0, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);

                                                state = FODM_MappableStates.mpsNotAvailable;
                                            }
                                        }
                                        else if (vrColumn.RepresentationDomainId.Equals("vrHarvestMoisture"))
                                        {
                                            if (null != spatialValue.Value)
                                            {
                                                moistureFlow.LoadValue(spatialValue.Value.SourceValue, MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);
                                            }
                                            else
                                            {
                                                moistureFlow.LoadValue(0, MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);

                                                state = FODM_MappableStates.mpsNotAvailable;
                                            }
                                        }
                                        else if (vrColumn.RepresentationDomainId.Equals("vrLengthOfCut"))
                                        {
                                            if (null != spatialValue.Value)
                                            {
                                                // Loaded as millimeters into a sensor value whose
                                                // unit GetMachine set to inches.
                                                lengthOfCutFlow.LoadValue(spatialValue.Value.SourceValue, MPS_UOM_Units.uomMillimeter, MPS_UOM_Units.uomNone);
                                            }
                                            else
                                            {
                                                lengthOfCutFlow.LoadValue(0, MPS_UOM_Units.uomMillimeter, MPS_UOM_Units.uomNone);

                                                state = FODM_MappableStates.mpsNotAvailable;
                                            }
                                        }
                                        else if (vrColumn.RepresentationDomainId.Equals("vrInoculantDosing"))
                                        {
                                            if (null != spatialValue.Value)
                                            {
                                                inoculantDosingFlow.LoadValue(spatialValue.Value.SourceValue, _UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone).Unit, MPS_UOM_Units.uomLiter);
                                            }
                                            else
                                            {
                                                inoculantDosingFlow.LoadValue(0, _UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone).Unit, MPS_UOM_Units.uomLiter);

                                                state = FODM_MappableStates.mpsNotAvailable;
                                            }
                                        }
                                    }
                                }
                                else if (meter.MeasuredElement.DTColumn != null && meter.MeasuredElement.DTSpatialColumn.Value != null)
                                {
                                    {
                                        ISpatialValueDefinedType iDT = (ISpatialValueDefinedType)meter.MeasuredElement.DTSpatialColumn.Value;
                                        if (null != iDT.Value)
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Seconds since the reference date, e.g. 90 seconds after midnight on
                    // 1970-01-01 gives 90.
                    TimeSpan diff = region.SpatialLayer.Time.Subtract(referenceDate);
                    lastTime = diff.TotalSeconds;

                    IPointShape shape = (IPointShape)region.SpatialLayer.CurrentShape;
                    // The shape must be a point shape; X is used as longitude and Y as latitude,
                    // in target units.
                    lastLongitude = shape.X.TargetValue;
                    lastLatitude = shape.Y.TargetValue;

                    // The cast to Int16 drops the fraction; e.g. a heading of 359.7 becomes 359.
                    lastHeading = (Int16)((ISpatialValueUomNumber)region.SpatialLayer.Heading).Number.TargetValue;

                    // Duration is loaded with a constant of 1 second per site.
                    duration.LoadValue(1, MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                    // Distance and elevation are loaded as meters into holders created with inch
                    // and foot units.
                    distance.LoadValue(((ISpatialValueUomNumber)region.SpatialLayer.DeltaDistance).Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    elev.LoadValue(((ISpatialValueUomNumber)region.SpatialLayer.Elevation).Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    // Width comes from the section sum above in centimeters; 0 when no section is
                    // recording.
                    swathWidth.LoadValue(workingWidth, MPS_UOM_Units.uomCentimeter, MPS_UOM_Units.uomNone);

                    // Not harvesting overrides a not-available state, so such a site is marked not
                    // mappable whatever its values.
                    if (!harvesting)
                        state = FODM_MappableStates.mpsNotMappable;

                    // One site per shape, with Update called after each site.
                    regionLoader.AddFCDSite(lastLongitude, lastLatitude, lastTime, state, harvesting, lastHeading, duration, distance, swathWidth, elev);
                    regionLoader.Update();
                }
                // Hands the count on so the next block's progress continues from here; it is not
                // reached when an exception leaves the loop.
                _shapesRead = recordControl;
            }
            catch (Exception e)
            {
                // Any exception in the block ends it with false, which makes ReadCore stop the
                // remaining blocks.
                System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Adds the one machine for this file type with a tank, a separator and four sensors. When
        /// AddMachine returns null, the machine already stored under the same key is returned and
        /// nothing else is added.
        /// </summary>
        private IfoMachine GetMachine(IfoSummaryLoader loader, IMachine gsMachine)
        {
            String key = "";
            IfoMachine machine = null;

            String name = "GS3 Forage Harveter";

            // The default name is kept when the setup machine is null or its name is blank after
            // trimming.
            if (gsMachine != null && gsMachine.Name.Trim().Length > 0)
                name = gsMachine.Name;
            // The key is fixed, so every block and file shares one machine entry in the summary,
            // whatever its name.
            key = "GS3ForageHarvester";

            machine = loader.AddMachine(key, name, name, true, null, _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0, 0, -7, -12);

            if (machine != null)
            {
                IfoContainer tank = loader.AddContainer((IfoContainerParent)machine, "/GrainTank", "GrainTank",
                        "GrainTank",
                        _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomNone));

                IfoComponent separator = loader.AddComponent((IfoComponentParent)machine, "/Separator", "Separator", "Combine separator",
                _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone),
                0, 0, -5, 0, FODM_SourceModes.mpsProduct, FODM_SourceModes.mpsProduct);

                // Only the mass flow sensor is tied to the tank; the other three sensors pass null
                // there.
                IfoSensor massFlow = loader.AddSensor(separator, "/MassFlow", "Mass Flow", "Mass Flow Rate", "GrainFlow",
                        _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond),
                        false, true, null, tank);

                IfoSensor moistureFlow = loader.AddSensor(separator, "/Moisture", "Moisture", "Moisture sensor", "GrainMoisture",
                        _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone),
                        false, true, null, null);

                IfoSensor lengthOfCutFlow = loader.AddSensor(separator, "/LengthOfCut", "Length Of Cut", "Length Of Cut Rate", "LengthOfCut",
                        _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone),
                        false, true, null, null);

                IfoSensor inoculantDosingFlow = loader.AddSensor(separator, "/InoculantDosing", "Inoculant Dosing", "Inoculant Dosing", "InoculantDosing",
                        _UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone),
                        false, true, null, null);

                return machine;

            }
            else
            {
                // Looks up the existing machine by the same fixed key used for AddMachine.
                machine = loader.Summary.Machines[key];

                return machine;
            }
        }

        /// <summary>
        /// Each `new` property here hides the base member of the same name and returns its field; a
        /// call through a base-typed reference reaches the base member instead.
        /// </summary>
        public new String Key
        {
            get
            {
                return _key;
            }
        }

        public new String FullPath
        {
            get
            {
                return _fullPath;
            }
        }

        public new String Folder
        {
            get
            {
                return _folder;
            }
        }

        public new String Name
        {
            get
            {
                return _name;
            }
        }

        public new String Extension
        {
            get
            {
                return _extension;
            }
        }

        public new Boolean Cartesian
        {
            // Always false: sites are written as longitude and latitude, not as planar
            // coordinates.
            get
            {
                return false;
            }
        }

        public new String ProjectionCode
        {
            get
            {
                // Always EPSG code 4326, the geographic latitude and longitude system, matching
                // the X and Y used for sites.
                return "4326";
            }
        }

        public new IfoProperties Properties
        {
            // ReadHarvest reads the Farm, Field and Task entries of this collection.
            get { return _properties; }
        }

        public new Boolean Selected
        {
            // Stored and returned unchanged; nothing in this class reads it.
            get { return _selected; }
            set { _selected = value; }
        }

        public new Object Tag
        {
            // Holds any caller value and returns it unchanged.
            get { return _tag; }
            set { _tag = value; }
        }

    }
}
