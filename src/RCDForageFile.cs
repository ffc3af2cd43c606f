/*
 * Reads a logged forage harvest file into a summary loader. ReadCore imports the stream, sets up
 * equipment dynamics from the parameters and processes the spatial layers. It then hands each
 * block whose operations include the forage harvest operation to ReadHarvest. ReadHarvest
 * registers the machine (through GetMachine), the product, the farm and field domains and the
 * device properties, picks or merges a logging region, and adds one site per spatial shape. A
 * SortedList of merge keys and the _shapesRead counter are shared by all blocks of one read, so
 * blocks can feed one region and progress counts on across blocks. The stream is released in a
 * finally block, and any caught exception makes the read report failure.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using TorraNor.COM.FODM;
using System.Diagnostics;

using JohnDeere.RepresentationSystem;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.SpatialTools.Interfaces;
using TorraNor.COM.UOM;


namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Empty interface that the class lists among its interfaces; it declares no members.
    /// </summary>
    public interface _RCDForageFile
    {
    }

    /// <summary>
    /// AutoDispatch gives COM clients a late-bound IDispatch class interface, and the ProgId and
    /// fixed Guid let them find the class by name or identifier.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("eicFOD.RCDForageFile")]
    [Guid("E12AA8F1-5AA2-42b6-AE7A-4E17D8B5BBE3")]
    public class RCDForageFile : RCDBaseFile, IfoFile, _RCDForageFile
    {
        /// <summary>
        /// Operation type value that must match, together with the class name "dtiHarvest", before
        /// ReadCore passes a block to ReadHarvest.
        /// </summary>
        private const int ForageHarvestOperationType = 2097154;

        // Shapes counted for progress so far in this file, over all its blocks.
        private long _shapesRead = 0;

        /// <summary>
        /// Only code in this assembly can construct the file; the stream and parameters are passed
        /// straight to the base class.
        /// </summary>
        internal RCDForageFile(ILogStream stream, NameValueCollection parameters)
            : base(stream, parameters)
        {
        }

        /// <summary>
        /// Returns true if the file is valid, false otherwise.
        /// </summary>
        protected override bool IsValidCore
        {
            get
            {
                // The file is valid only when _majorTaskType is ForageHarvest; every other task
                // type gives false.
                return (this._majorTaskType == MajorTaskType.ForageHarvest) ? true : false;
            }
        }

        /// <summary>
        /// Read the contents of a file into the domain, machine and product databases.
        /// </summary>
        /// <param name="callback">The callback object used to report data loading progress.</param>
        /// <returns>True if the data was loaded successfully, false otherwise.</returns>
        protected override bool ReadCore(IfoSummaryLoader3 loader, IfoCallBack callback, int fileIdx)
        {
            // Starts true, so a file with no forage harvest block reports success without adding
            // any sites.
            bool retval = true;
            // Set again to false for every block in the block loop, so one block's match never
            // carries over to the next.
            bool hasHarvest;

            try
            {
                // Import comes before processing the spatial layers and reading LogBlocks; the
                // finally block below pairs it with Release even when a later step throws.
                _stream.Import();

                bool useStatusFilter = false;
                // Get returns null when the parameter is missing, and that would throw here. The
                // exception is caught below and the file reports a failed read.
                // The same applies to every other required parameter that is read with Get.
                if (_parameters.Get("UseStatusTransitionFilter").Equals("true", StringComparison.OrdinalIgnoreCase))
                    useStatusFilter = true;
                // Carries the status filter flag and the delay settings below into
                // ProcessSpatialLayers.
                EquipmentDynamicsInfo info = new EquipmentDynamicsInfo(useStatusFilter, false);
                if (useStatusFilter == true)
                {
                    int statusOnTransitionDelay = 0;
                    // The on and off delays are multiplied by 1000 after parsing, so a parameter
                    // of "3" becomes 3000; text that doesn't parse leaves TryParse's out value at
                    // 0, which stays 0 after scaling.
                    Int32.TryParse(_parameters.Get("StatusOnTransitionDelay").ToString(), out statusOnTransitionDelay);
                    info.StatusOnTransitionDelay = statusOnTransitionDelay * 1000;

                    int statusOffTransitionDelay = 0;
                    Int32.TryParse(_parameters.Get("StatusOffTransitionDelay").ToString(), out statusOffTransitionDelay);
                    info.StatusOffTransitionDelay = statusOffTransitionDelay * 1000;
                }

                int overrideYieldDelay = 0;
                // Unlike the status delays, the override delays are stored as parsed, so "5" stays
                // 5; unparsable text gives 0.
                Int32.TryParse(_parameters.Get("OverrideYieldDelay").ToString(), out overrideYieldDelay);
                info.OverrideYieldDelay = overrideYieldDelay;

                int overrideMoistureDelay = 0;
                Int32.TryParse(_parameters.Get("OverrideMoistureDelay").ToString(), out overrideMoistureDelay);
                info.OverrideMoistureDelay = overrideMoistureDelay;

                try
                {
                    // If processing with the dynamics settings throws, the layers are processed
                    // again without them, so the read goes on without the filter and override
                    // delays.
                    _stream.ProcessSpatialLayers(info);
                }
                catch
                {
                    _stream.ProcessSpatialLayers();
                }

                // Maps merge keys to region IDs. It is created once per read and passed to every
                // ReadHarvest call, so regions merge across the blocks of this file.
                SortedList regionKeys = new SortedList();

                // This loop only writes each operation's class to debug output and changes no
                // state.
                foreach (ILogBlock block in _stream.LogBlocks)
                {
                    ILogTaskRegion region = block.ConfigBlock.TaskRegion;
                    foreach (ILogOperation logOp in region.LogOperations)
                    {
                        Debug.WriteLine(logOp.OperationClass.ToString());
                    }
                }

                //Get The Record Count.
                long recordCount = 0;
                foreach (ILogBlock block in _stream.LogBlocks)
                {
                    ILogTaskRegion region = block.ConfigBlock.TaskRegion;
                    ILogTaskRegionSpatialShapeLayer spatialLayer = region.SpatialLayer;
                    // This is the total number of shapes across all blocks. It is the denominator
                    // for progress in every block, and each block counts on from the ones before.
                    recordCount += block.ConfigBlock.TaskRegion.SpatialLayer.ShapeCount;
                }
                // Reset before the harvest blocks so progress for this read starts at shape zero,
                // even when the object has been read before.
                _shapesRead = 0;

                foreach (ILogBlock block in _stream.LogBlocks)
                {
                    hasHarvest = false;
                    ILogTaskRegion region = block.ConfigBlock.TaskRegion;
                    foreach (ILogOperation op in region.LogOperations)
                    {
                        // The class name is compared exactly and with case, and the block is read
                        // only if the type also matches the constant; the first match ends the
                        // search.
                        if (op.OperationClass.ToString().Equals("dtiHarvest"))
                        {
                            if ((int)op.Type == ForageHarvestOperationType)
                            {
                                hasHarvest = true;
                                break;
                            }
                        }
                    }
                    if (hasHarvest)
                    {
                        // Each harvest block reads into the same loader with the shared
                        // regionKeys, and its result replaces retval.
                        retval = ReadHarvest(callback, fileIdx, recordCount, loader, block, regionKeys);
                    }

                    // A false result ends the remaining blocks and becomes the read's result. It
                    // comes from an exception in ReadHarvest or from the callback asking to stop.
                    if (!retval) break;
                }
            }
            catch (Exception x)
            {
                // Any exception ends reading and reports the file as failed.
                Debug.WriteLine(x.Message);
                retval = false;
            }
            finally
            {
                // Runs after success, failure or an exception, so the stream imported above is
                // released in every case.
                _stream.Release();
            }
            return retval;
        }

        /// <summary>
        /// Reads the harvest data of a log block into the summary.
        /// </summary>
        private bool ReadHarvest(IfoCallBack callback, int fileIdx, long recordCount, IfoSummaryLoader3 loader, ILogBlock logBlock, SortedList regionKeys)
        {
            // Turns false when the progress callback asks to stop or when an exception is caught
            // at the end.
            bool retval = true;

            FODM_MappableStates state = FODM_MappableStates.mpsMappable;
            // Only the yield branch of the shape loop changes this, so a shape without a yield
            // meter keeps the recording value of the shape before it.
            bool recording = true;
            double timestamp = 0;
            double siteX = 0;
            double siteY = 0;
            short heading = 0;
            // Counting starts after the shapes of earlier blocks. After a first block of 600
            // shapes, this block's first shape is index 600.
            long index = _shapesRead;

            //These are UOMs.
            ImpsUOMValue durationVal = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
            // Duration, distance, width and elevation stay these objects and are reloaded at every
            // site. The mass flow, moisture, length of cut and inoculant values are replaced below
            // by the region's sensor values.
            ImpsUOMValue distVal = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue sectionWidthVal = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue elevVal = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone);
            ImpsUOMValue massFlowValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
            ImpsUOMValue moistureValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);
            ImpsUOMValue lengthOfCutValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue inoculantDosingValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone);

            //Setup
            string varietyName = "";
            // These setup values end up holding whatever the last operation in the loop below set,
            // since later operations overwrite earlier ones.
            string commodityName = "";
            string mergeKey = "";
            string destination = "";
            string loadNumber = "";
            string loadName = "";
            IfoDomain ifoFarmDomain = null;
            IfoDomain ifoFieldDomain = null;
            ICrop crop = null;
            ICropVariety variety = null;
            IfoProduct forageProduct = null;

            //http://www.unixtime.info/
            DateTime dtBase = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            try
            {
                //Setup
                ISetup setup;

                setup = logBlock.ConfigBlock.Setup;

                // Passes the first setup machine, or null when the setup lists none, so GetMachine
                // falls back to its default name.
                IfoMachine machine = GetMachine(loader, (setup.Machines.Count > 0) ? setup.Machines[0] : null);

                ILogTaskRegion region = logBlock.ConfigBlock.TaskRegion;

                //Gather Machine Data
                Double dGrainCalibration = 0;
                Double dMoistureCalibration = 0;

                // Uses the trimmed serial number only to test for blank text. A blank serial falls
                // back to the machine name, and "N/A" stays when there is no machine.
                string serialNumber = "N/A";
                if (setup.Machines.Count > 0)
                    serialNumber = (setup.Machines[0].SerialNumber.Trim().Length > 0) ? setup.Machines[0].SerialNumber : setup.Machines[0].Name;

                // Only the first client names the grower; with no clients the property is set to
                // an empty string.
                string growerName = "";
                if (setup.Clients.Count > 0)
                    growerName = setup.Clients[0].Name;

                // Collects load, crop, product and calibration data from every operation of the
                // block before any site is read.
                foreach (ILogOperation op in region.LogOperations)
                {
                    if (retval == false)
                        break;

                    // Load details change only when the operation has a load. Otherwise the values
                    // from an earlier operation, or the empty defaults, remain.
                    if (op.Load != null)
                    {
                        loadNumber = op.Load.Number.ToString();
                        loadName = op.Load.Name.ToString();
                        if (op.Load.LoadDestination != null)
                            destination = op.Load.LoadDestination.Name.ToString();
                    }
                    else
                        Debug.WriteLine("Load = NULL");

                    Debug.WriteLine("LoadNumber: " + loadNumber);
                    // Chemical and fertilizer products are passed over. Any other operation with a
                    // crop variety sets the commodity, the variety and the forage product.
                    if (op.Product is IChemical)
                    {
                    }
                    else if (op.Product is IFertilizer)
                    {
                    }
                    else
                    {
                        if (op.CropVariety != null)
                        {
                            variety = op.CropVariety;
                            if (variety != null)
                                varietyName = variety.Name;
                            crop = op.Crop;
                            commodityName = crop.Name;

                            // Products are keyed "com" plus the crop ID, so blocks with the same
                            // crop reuse the product already in the summary.
                            forageProduct = loader.Summary.Products["com" + crop.ID.ToString()];

                            // A missing product gets a commodity unit. With no crop weight it is
                            // pound per pound with factor 1.0; otherwise it is pound per short ton
                            // with factor 2000. The standard payable moisture is the crop's source
                            // value, or 1.0 when the crop has none.
                            if (forageProduct == null)
                            {
                                ImpsCommodityUOM uom = null;

                                //This is a bunch of garbage code to work  around an issue with GSiFF and their newly added StandardPayableMoisture data.
                                //It should probably be changed if we ever want to add moisture units into these bit masks.
                                if (crop.Weight == null)
                                { //If there's no weight we use gst & ton as our default.
                                    uom = this._UOMFactory.GetCommodityUOM(
                                        MPS_UOM_Units.uomPound,
                                        MPS_UOM_Units.uomPound,
                                        _UOMFactory.Convert(1.0, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor("lb1lb-1"), MPS_UOM_Units.uomNone),
                                        (_UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound))),
                                        (crop.StandardPayableMoisture == null) ? 1.0 : crop.StandardPayableMoisture.SourceValue, true, false);
                                }
                                else
                                {
                                    uom = this._UOMFactory.GetCommodityUOM(
                                        MPS_UOM_Units.uomPound,
                                        MPS_UOM_Units.uomShortTon,
                                        _UOMFactory.Convert(2000.0, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor("lb2000ton-1"), MPS_UOM_Units.uomNone), (_UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomShortTon))),
                                        (crop.StandardPayableMoisture == null) ? 1.0 : crop.StandardPayableMoisture.SourceValue, true, false);
                                }
                                // The new product is registered under the same "com" key looked up
                                // above, so later lookups for this crop find it.
                                forageProduct = loader.AddProductEx(
                                    "com" + crop.ID.ToString(),
                                    crop.Name, "", (ImpsUOM)uom,
                                    FODM_ProductTypes.mpsProductTypeCommodity,
                                    FODM_ProductForms.FODM_ProductForm_Liquid, null);
                            }
                        }
                    }

                    //Loop through the meters to locate maximums and the like.
                    foreach (IMeter meter in op.Meters)
                    {
                        // Calibration comes from the last meter whose column is yield wet mass or
                        // harvest moisture; meters without a measured element or column are
                        // skipped.
                        if (meter.MeasuredElement != null)
                        {
                            if (((IEquipmentElement)meter.MeasuredElement).VRColumn != null)
                            {
                                Debug.WriteLine(((IEquipmentElement)meter.MeasuredElement).VRColumn.RepresentationDomainId);
                                //Grain Yield
                                if (((IEquipmentElement)meter.MeasuredElement).VRColumn.RepresentationDomainId == "vrYieldWetMassForage")
                                    dGrainCalibration = meter.MeasuredElement.Calibration;

                                    //Grain Moisture
                                else if (((IEquipmentElement)meter.MeasuredElement).VRColumn.RepresentationDomainId == "vrHarvestMoisture")
                                    dMoistureCalibration = meter.MeasuredElement.Calibration;
                            }
                        }
                    }
                    // Negative calibrations are clamped to zero, so -3.5 is reported as 0.
                    if (dGrainCalibration < 0)
                        dGrainCalibration = 0;
                    if (dMoistureCalibration < 0)
                        dMoistureCalibration = 0;
                }

                #region CreateFields
                // Stays null when the setup has no field collection, and GetRegion then receives a
                // null field domain.
                ifoFieldDomain = null;
                if (logBlock.ConfigBlock.Setup.Fields != null)
                {
                    //Get Domains first.
                    foreach (IFarm farm in logBlock.ConfigBlock.Setup.Farms)
                    {
                        // Farms are added before fields because each field passes its farm's ID as
                        // its parent.
                        ifoFarmDomain = loader.AddDomain(farm.ID.ToString(), farm.Name, FODM_DomainTypes.FODM_DomainType_Farm, "", "");
                    }

                    //Then Fields with parentID's.
                    foreach (IField field in logBlock.ConfigBlock.Setup.Fields)
                    {
                        ifoFieldDomain = loader.AddDomain(field.ID.ToString(), field.Name, FODM_DomainTypes.FODM_DomainType_Field, field.Farm.ID.ToString(), "");
                    }

                    // After all fields are added, the region's domain is the first field's entry,
                    // looked up in the summary by its ID.
                    if (logBlock.ConfigBlock.Setup.Fields.Count > 0)
                    {
                        IField field = logBlock.ConfigBlock.Setup.Fields[0];
                        ifoFieldDomain = loader.Summary.Domains[field.ID.ToString()];
                    }
                }
                #endregion

                // With IgnoreLoads the load number is cleared, which also removes it from the
                // merge key below. Otherwise an empty load number falls back to the variety name.
                if (_parameters.Get("IgnoreLoads").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    loadNumber = "";
                }
                else
                {
                    if (loadNumber.Length == 0)
                        loadNumber = varietyName;
                }


                //Set Property Values.
                loader.UpdateDeviceProperty("SerialNumber", serialNumber);
                loader.UpdateDeviceProperty("Grower", growerName);
                // Farm and field are taken from this object's Properties, not from the setup farms
                // and fields added above.
                loader.UpdateDeviceProperty("Farm", Properties["Farm"].Value);
                loader.UpdateDeviceProperty("Field", Properties["Field"].Value);
                loader.UpdateDeviceProperty("Commodity", commodityName);
                loader.UpdateDeviceProperty("Variety", varietyName);
                // "N0" also rounds and adds the culture's group separators, so 1234.6 becomes
                // "1,235" in a culture that groups with commas.
                loader.UpdateDeviceProperty("GrainCalibration", dGrainCalibration.ToString("N0")); //dGrainCalibration.ToString("N0") converts a double to a string with zero decimal points
                loader.UpdateDeviceProperty("MoistureCalibration", dMoistureCalibration.ToString("N0")); //dMoistureCalibration.ToString("N0") converts a double to a string with zero decimal points
                loader.UpdateDeviceProperty("Load", loadName);
                loader.UpdateDeviceProperty("LoadNumber", loadNumber);
                // LoadVar prefers the variety name and uses the load number only when the variety
                // is empty.
                loader.UpdateDeviceProperty("LoadVar", varietyName.Length > 0 ? varietyName : loadNumber);
                loader.UpdateDeviceProperty("Filename", Name);
                loader.UpdateDeviceProperty("Destination", destination);

                //Build a key to see if this region already exists.
                mergeKey = _stream.Name + "|" + Properties["Farm"].Value + "|" + Properties["Field"].Value + "|" + commodityName + "|" + varietyName + "|" + loadNumber;

                // Holds the ID used to get or create the loader region for this block.
                String sRegionKeyID = "";

                //If the region needs to be merged, look it up.
                if (_parameters.Get("MergeRegions").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    // With MergeRegions, the first block with a given key stores its own region
                    // ID. Later blocks with the same stream, farm, field, commodity, variety and
                    // load number reuse that ID and add their sites to the same region.
                    sRegionKeyID = (string)regionKeys[mergeKey];
                    if (sRegionKeyID == null)
                    {
                        sRegionKeyID = region.ID.ToString();
                        regionKeys.Add(mergeKey, sRegionKeyID);
                    }
                }
                else
                {
                    // Without merging, every block gets the region named by its own ID.
                    sRegionKeyID = region.ID.ToString();
                }

                // The region is of logging type under the field domain; a missing Task property
                // gives "Unknown Task".
                IfoRegionLoader ifoR = loader.GetRegion(sRegionKeyID, (int)FODM_RegionTypes.FODM_RTYPE_LOGGING, ifoFieldDomain, (Properties["Task"] == null ? "Unknown Task" : Properties["Task"].Value));

                // A region with no machine use yet is new, so the machine, the product and the
                // container link are set up only once, even when later blocks merge into it.
                if (ifoR.Region.MachineUses.Count == 0)
                {
                    ifoR.AddMachineUse(machine, null, "", true);
                    //Selects The Sensors.
                    massFlowValue = ifoR.Region.SensorUses[1].Value; //MassFlow
                    // Sensor uses 1 to 4 are read as mass flow, moisture, length of cut and
                    // inoculant. The shape loop loads readings into these values instead of the
                    // placeholders made above.
                    moistureValue = ifoR.Region.SensorUses[2].Value; //Moisture
                    lengthOfCutValue = ifoR.Region.SensorUses[3].Value; //Length Of Cut
                    inoculantDosingValue = ifoR.Region.SensorUses[4].Value; //Inoculant Dosing

                    //Links the product to the container.
                    IfoProductUse ifoProductUse = ifoR.AddProductUse(forageProduct);
                    IfoContainerUse ifoContainerUse = ifoR.Region.ContainerUses[1];
                    // The forage product is linked to container use 1 with a factor of 1.0.
                    ifoR.LinkProductToContainer(ifoProductUse, ifoContainerUse, 1.0);
                }
                else
                {
                    // A merged region already has its machine and product uses, so only the four
                    // sensor values are fetched again.
                    massFlowValue = ifoR.Region.SensorUses[1].Value; //MassFlow
                    moistureValue = ifoR.Region.SensorUses[2].Value; //Moisture
                    lengthOfCutValue = ifoR.Region.SensorUses[3].Value; //Length Of Cut
                    inoculantDosingValue = ifoR.Region.SensorUses[4].Value; //Inoculant Dosing
                }

                // Resets the ShapeCursor (first index) in the SpatialLayer.
                // Use MoveToNextShape keep moving the cursor for ShapeCount iterations.
                logBlock.ConfigBlock.TaskRegion.SpatialLayer.ResetShapeCursor();
                // The loop ends when the cursor runs out of shapes or when retval turns false
                // through the callback.
                while (logBlock.ConfigBlock.TaskRegion.SpatialLayer.MoveToNextShape() == true && retval)
                {
                    //Update Callback
                    if (callback != null)
                    {
                        //Update Callback every 100 records
                        if (index++ % 100 == 0)
                        {
                            //Scale Progress Bar to file position.
                            double pos = fileIdx + (index * 100 / recordCount);
                            // The index is tested before it is incremented, so progress is
                            // reported at indexes 0, 100, 200 and so on. With recordCount 1000 and
                            // index 500 it becomes 501, giving fileIdx + 50100/1000 = fileIdx + 50
                            // by long division. Without a callback the index never advances, and
                            // Progress returning false stops the read.
                            retval = callback.Progress(pos);
                        }
                    }
                    // Every shape starts mappable with zero width. A missing reading lowers it to
                    // not available, and a not-recording yield meter makes it not mappable below.
                    state = FODM_MappableStates.mpsMappable;

                    double sectionWidth = 0;

                    //Loop through operations.
                    foreach (ILogOperation op in logBlock.ConfigBlock.TaskRegion.LogOperations)
                    {
                        //Loop through meters.
                        foreach (IMeter meter in op.Meters)
                        {
                            // Only meters with rates feed the site; the others are skipped.
                            if (meter.HasRates)
                            {
                                //If the DomainID matches the Crop.ID update the Device.Commodity value.
                                if (((IEquipmentElement)meter.MeasuredElement).VRColumn != null &&
                                    ((IEquipmentElement)meter.MeasuredElement).VRSpatialColumn.Value != null)
                                {
                                    // The column name selects which sensor value gets this meter's
                                    // spatial value for the current shape.
                                    VariableRepresentationColumn vrColumn = ((IEquipmentElement)meter.MeasuredElement).VRSpatialColumn;
                                    ISpatialValueRepresentationNumber value = (ISpatialValueRepresentationNumber)((IEquipmentElement)meter.MeasuredElement).VRSpatialColumn.Value;
                                    //GrainFlow
                                    if (vrColumn.RepresentationDomainId.Equals("vrYieldWetMassForage"))
                                    {
                                        //Load MassFlow Sensor
                                        recording = false;
                                        // Recording is true only if at least one section is On.
                                        // Each On section adds its width divided by 10: two
                                        // sections of 3048 give 304.8 + 304.8 = 609.6, loaded
                                        // below as centimeters.
                                        foreach (ISection section in meter.Sections)
                                        {
                                            if (section.RecordingState == JohnDeere.EIC.Models.RCD.Enums.RecordingState.On)
                                            {
                                                recording = true;
                                                //Get the sectionWidth for this site (Sum of all sections with Recording
                                                sectionWidth += (section.Width.SourceValue / 10.0);  //When you ask FODM to give back Meters, it has to be in cm %(/10, will do mm)
                                            }
                                        }
                                        if (null != value.Value)
                                        {
                                            // A null reading loads 0 and marks the shape not
                                            // available, but the site is still added.
                                            massFlowValue.LoadValue(value.Value.SourceValue, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
                                        }
                                        else
                                        {
                                            //Try Loading with 0
                                            massFlowValue.LoadValue(0, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
                                            state = FODM_MappableStates.mpsNotAvailable;
                                        }

                                    }

                                    //Moisture
                                    else if (vrColumn.RepresentationDomainId.Equals("vrHarvestMoisture"))
                                    {
                                        //Load Moisture sensor
                                        if (null != value.Value)
                                        {
                                            moistureValue.LoadValue(value.Value.SourceValue, MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);
                                        }
                                        else
                                        {
                                            //Try Loading with 0
                                            moistureValue.LoadValue(0, MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);
                                            state = FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }

                                    //Length Of Cut
                                    else if (vrColumn.RepresentationDomainId.Equals("vrLengthOfCut"))
                                    {
                                        //Load LengthOfCut sensor
                                        if (null != value.Value)
                                        {
                                            // The length of cut reading is loaded as millimeters,
                                            // whatever unit the placeholder was created with.
                                            lengthOfCutValue.LoadValue(value.Value.SourceValue, MPS_UOM_Units.uomMillimeter, MPS_UOM_Units.uomNone);
                                        }
                                        else
                                        {
                                            //Try Loading with 0
                                            lengthOfCutValue.LoadValue(0, MPS_UOM_Units.uomMillimeter, MPS_UOM_Units.uomNone);
                                            state = FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }

                                    //Inoculant Dosing
                                    else if (vrColumn.RepresentationDomainId.Equals("vrInoculantDosing"))
                                    {
                                        //Load InoculantDosing sensor
                                        if (null != value.Value)
                                        {
                                            inoculantDosingValue.LoadValue(value.Value.SourceValue, (_UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone)).Unit, MPS_UOM_Units.uomLiter);
                                        }
                                        else
                                        {
                                            //Try Loading with 0
                                            inoculantDosingValue.LoadValue(0, (_UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone)).Unit, MPS_UOM_Units.uomLiter);
                                            state = FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }
                                }
                                else if (((IEquipmentElement)meter.MeasuredElement).DTColumn != null &&
                                    ((IEquipmentElement)meter.MeasuredElement).DTSpatialColumn.Value != null)
                                {
                                    ISpatialValueDefinedType type = (ISpatialValueDefinedType)((IEquipmentElement)meter.MeasuredElement).DTSpatialColumn.Value;

                                    if (null != type.Value)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    //Turn the DateTime timestamp into epoch.
                    DateTime dt1 = logBlock.ConfigBlock.TaskRegion.SpatialLayer.Time;
                    // Seconds since 1970-01-01 00:00. A shape at 1970-01-02 00:00 gives 86400.
                    TimeSpan ts1 = dt1.Subtract(dtBase);
                    timestamp = ts1.TotalSeconds;

                    // The cast needs a point shape; any other shape kind throws, and the catch
                    // below fails the block.
                    IPointShape site = (IPointShape)logBlock.ConfigBlock.TaskRegion.SpatialLayer.CurrentShape;

                    //X & Y.
                    siteX = site.X.TargetValue;
                    // X and Y use target values. The heading on the next line is cast to short,
                    // which drops any fraction, so 123.9 becomes 123.
                    siteY = site.Y.TargetValue;

                    //Heading
                    heading = (short)((ISpatialValueUomNumber)logBlock.ConfigBlock.TaskRegion.SpatialLayer.Heading).Number.TargetValue;

                    //Load Spatial Readings.
                    durationVal.LoadValue(1, MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                    // Every site counts as one second; distance and elevation are loaded as meters
                    // from their target values.
                    distVal.LoadValue(((ISpatialValueUomNumber)logBlock.ConfigBlock.TaskRegion.SpatialLayer.DeltaDistance).Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    elevVal.LoadValue(((ISpatialValueUomNumber)logBlock.ConfigBlock.TaskRegion.SpatialLayer.Elevation).Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    // The width summed above is loaded in centimeters.
                    sectionWidthVal.LoadValue(sectionWidth, MPS_UOM_Units.uomCentimeter, MPS_UOM_Units.uomNone);


                    //Update recording state and mappable state.
                    if (!recording)
                        state = FODM_MappableStates.mpsNotMappable;


                    //Finally Add the site.
                    ifoR.AddFCDSite(siteX, siteY, timestamp, state, recording, heading, durationVal, distVal, sectionWidthVal, elevVal);
                    // The site is added and the region updated for each shape before the cursor
                    // moves on.
                    ifoR.Update();
                }
                // Stores the count so the next block's progress continues from here; after an
                // exception this line is skipped.
                _shapesRead = index;
            }
            catch (System.Exception x)
            {
                Debug.WriteLine(x.Message + "\n" + x.StackTrace);
                // The block fails on any exception, which makes ReadCore stop the remaining
                // blocks.
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// This function gets the simple machine record in the Machines database. If it doesn't exist, then it creates it.
        /// </summary>
        /// <param name="loader">The summary loader.</param>
        /// <param name="gsMachine">The machine of the setup, or null.</param>
        /// <returns>The simple machine record.</returns>
        private IfoMachine GetMachine(IfoSummaryLoader loader, IMachine gsMachine)
        {
            // The model string is the key for the machine record, and the name is only the default
            // for display.
            string simpleMachineModel = "GS2ForageHarvester";
            string simpleMachineName = "GS2 Forage Harvester";

            IfoMachine ifoMachine = null;

            // A setup machine with a non-blank name replaces the default display name.
            if (gsMachine != null && gsMachine.Name.Trim().Length > 0)
                simpleMachineName = gsMachine.Name;

            // Passes the same name twice, a foot unit and fixed offsets; the result decides
            // whether the parts below are built.
            ifoMachine = loader.AddMachine(simpleMachineModel, simpleMachineName, simpleMachineName, true, null, _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0, 0, -7, -12);

            // When a machine comes back, it gets a grain tank container, a separator component and
            // four sensors; only the mass flow sensor is tied to the container.
            if (ifoMachine != null)
            {
                //Setup A Container for the Grain Tank.
                IfoContainer ifoContainer = loader.AddContainer((IfoContainerParent)ifoMachine, "/" + "GrainTank", "GrainTank", "GrainTank", this._UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomNone));

                //Setup A Component for the Separator.
                IfoComponent ifoComponent = loader.AddComponent((IfoComponentParent)ifoMachine, "/" + "Separator", "Separator", "Combine separator", this._UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0, 0, -5, 0, FODM_SourceModes.mpsProduct, FODM_SourceModes.mpsProduct);

                //Setup 4 Sensors for the Separator
                IfoSensor ifoSensorMassFlow = loader.AddSensor(ifoComponent, "/" + "MassFlow", "Mass Flow", "Mass Flow Rate", "GrainFlow", this._UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond), false, true, null, ifoContainer);
                // The moisture, length of cut and inoculant sensors have no container, unlike the
                // mass flow sensor.
                IfoSensor ifoSensorMoisture = loader.AddSensor(ifoComponent, "/" + "Moisture", "Moisture", "Moisture sensor", "GrainMoisture", this._UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone), false, true, null, null);
                IfoSensor ifoSensorLengthOfCut = loader.AddSensor(ifoComponent, "/" + "LengthOfCut", "Length Of Cut", "Length Of Cut Rate", "LengthOfCut", this._UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone), false, true, null, null);
                IfoSensor ifoSensorInoculantDosing = loader.AddSensor(ifoComponent, "/" + "InoculantDosing", "Inoculant Dosing", "Inoculant Dosing", "InoculantDosing", this._UOMFactory.GetUOMValue(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomNone), false, true, null, null);

                // The machine that was just built is returned directly.
                return ifoMachine;
            }
            else
            {
                // Without a new machine, whatever the summary holds under the model key is
                // returned, which may be null.
                ifoMachine = loader.Summary.Machines[simpleMachineModel];
            }

            return ifoMachine;
        }
    }
}
