/*
 * Imports cotton-harvest log data from an RCD log stream into a summary loader, one file at a
 * time. ReadCore imports the stream, processes its spatial layers, totals the shape counts of all
 * log blocks for progress, and then passes each block holding a "dtiHarvest" operation to
 * ReadHarvest. ReadHarvest collects load, crop, calibration and turnout details from the block's
 * operations and registers the product, farms, fields and machine. It then gets or creates a
 * logging region and adds one site per point shape. The _shapesRead field carries the progress
 * count from block to block, and the regionKeys list created in ReadCore lets later blocks reuse
 * regions made by earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;

namespace TorraNor.FODDs.eicFOD {
    /// <summary>
    /// Declares no members; the class lists it among its interfaces next to IfoFile.
    /// </summary>
    public interface _GS3RCDCottonFile {
    }

    /// <summary>
    /// Exposed to COM under a fixed GUID and ProgId with an automatic dispatch class interface, so
    /// late-bound callers reach the public members by name.
    /// </summary>
    [GuidAttribute("8B2AAD0B-7750-4821-95AA-D93A9DD0E30B"),
     ProgId("eicFOD.GS3RCDCottonFile"),
     System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class GS3RCDCottonFile : RCDBaseFile, IfoFile, _GS3RCDCottonFile {
        // Shapes counted for progress so far in this file, over all its blocks.
        private long _shapesRead = 0;

        #region Internal Constructors **************************************

        /// <summary>
        /// Internal, so only code in this assembly creates instances; the stream, parameters and
        /// profile all go to the base class.
        /// </summary>
        internal GS3RCDCottonFile(
         ILogStream stream,
         NameValueCollection parameters,
         string profile) :
         base(stream, parameters, profile) {
        }

        #endregion

        #region Base Class Overrides ***************************************

        protected override bool IsValidCore {
            // The file counts as valid only when the inherited _majorTaskType is cotton harvest.
            get {return _majorTaskType == MajorTaskType.CottonHarvest;}
        }

        /// <summary>
        /// The first pass counts points across every block, and the second imports only blocks
        /// holding a "dtiHarvest" operation. An exception is written to debug output and makes the
        /// result false, as a cancel from the callback does.
        /// </summary>
        protected override bool ReadCore(
         IfoSummaryLoader3 loader,
         IfoCallBack callback,
         int          fileIdx) {
            bool rtnValue = true;

            try {
                // Import must run before LogBlocks is read; the finally block releases the stream
                // whether the import ends normally, throws or is cancelled.
                _stream.Import();

                EquipmentDynamicsInfo info = new EquipmentDynamicsInfo(false, false);

                // Spatial layers are processed before any shape counts are read, with both
                // dynamics flags set to false.
                _stream.ProcessSpatialLayers(info);

                // Maps a merge key to a region ID. It is created once per file, so MergeRegions
                // can join blocks of this file only.
                SortedList regionKeys = new SortedList();
                ILogBlock logBlock;
                ILogTaskRegion taskRegion;
                ILogOperation logOperation;
                long recordCount = 0;

                // The first pass writes each operation class to debug output and adds every
                // block's shape count, harvest or not, into recordCount, which is the denominator
                // for progress.
                foreach (ILogBlock logBlocktmp in _stream.LogBlocks) {
                    logBlock = logBlocktmp;
                    taskRegion = logBlock.ConfigBlock.TaskRegion;

                    foreach (ILogOperation logOperationtmp in taskRegion.LogOperations) {
                        logOperation = logOperationtmp;
                        System.Diagnostics.Debug.WriteLine(logOperation.OperationClass);
                    }

                    recordCount += logBlock.ConfigBlock.TaskRegion.SpatialLayer.ShapeCount;
                }
                // Reset before the second pass so that progress counts from this file's first
                // shape.
                _shapesRead = 0;

                foreach (ILogBlock logBlocktmp in _stream.LogBlocks) {
                    logBlock = logBlocktmp;

                    bool keepIt = false;

                    taskRegion = logBlock.ConfigBlock.TaskRegion;

                    foreach (ILogOperation logOperationtmp in taskRegion.LogOperations) {
                        logOperation = logOperationtmp;
                        // Compares the operation class's string form with "dtiHarvest", and the
                        // first match is enough to import the block.
                        if (logOperation.OperationClass.ToString().Equals("dtiHarvest")) {
                            keepIt = true;
                            break;
                        }
                    }

                    if (keepIt) {
                        // Skipped blocks leave rtnValue unchanged and add nothing to _shapesRead,
                        // so progress can end below fileIdx + 100 when the file also holds
                        // non-harvest blocks.
                        rtnValue = ReadHarvest(callback, fileIdx, recordCount, loader, logBlock, regionKeys);
                    }

                    // ReadHarvest returns false when the progress callback returns false or the
                    // block failed, which stops all remaining blocks.
                    if (!rtnValue) {
                        break;
                    }
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine(ex.Message);
                // A failure in any block makes the whole file report false.
                rtnValue = false;
            }
            finally {
                _stream.Release();
            }

            return rtnValue;
        }


        #endregion

        /// <summary>
        /// Imports one log block. It first gathers settings from the operations and registers
        /// domains and device properties, then gets the region and adds one site per shape. It
        /// returns false if the callback asks to stop or any step throws. The running shape count
        /// is stored back in _shapesRead only when the shape loop ends without an exception.
        /// </summary>
        private bool ReadHarvest(
                   IfoCallBack callback,
                   int fileIdx, long recordCount,
                   IfoSummaryLoader3 loader, ILogBlock logBlock,
                   SortedList regionKeys) {
            bool rtnValue = true;
            TorraNor.COM.FODM.FODM_MappableStates state = TorraNor.COM.FODM.FODM_MappableStates.mpsMappable;
            bool workingState = true;

            double time = 0;
            double x = 0;
            double y = 0;

            short heading = 0;
            // Continues from the count left by earlier blocks of the same file.
            long counter = _shapesRead;

            // durationValue, distanceValue, widthValue and elevationValue are reloaded for each
            // shape. flowValue and turnoutValue are replaced by the region's sensor values before
            // any site is written.
            ImpsUOMValue durationValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
            ImpsUOMValue distanceValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue widthValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue elevationValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone);
            ImpsUOMValue flowValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
            ImpsUOMValue turnoutValue = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);

            string loadNumber = "";
            string loadName = "";
            string moduleId = "";
            string destination = "";
            string cropName = "";
            string varietyName = "";

            IfoDomain farm = null;
            IfoDomain field = null;

            ICrop crop = null;
            ICropVariety variety = null;
            IfoProduct prod = null;

            // Shape times are turned into seconds elapsed since this value.
            DateTime Jan1st1970 = new DateTime(1970, 1, 1);

            try {
                ISetup setup = logBlock.ConfigBlock.Setup;

                // Only the setup's first machine is used; passing null when there is none makes
                // GetMachine use its default model name.
                IfoMachine mach = GetMachine(loader, setup.Machines.Count > 0? setup.Machines[0] : null);

                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;

                System.Diagnostics.Debug.WriteLine("FieldCount: " + setup.Fields.Count);


                double calibration = 0.0;
                double turnout = 0.0;

                string deviceSN = "N/A";

                // Uses the serial number when it is not blank and the machine name otherwise;
                // "N/A" stays when the setup has no machines.
                if (setup.Machines.Count > 0)
                    deviceSN = setup.Machines[0].SerialNumber.Trim().Length > 0 ? setup.Machines[0].SerialNumber : setup.Machines[0].Name;
                    
                // Each operation overwrites the values set by earlier ones, so the last operation
                // that supplies a load, crop or yield meter decides them, while moduleId always
                // comes from the last operation.
                foreach (ILogOperation logOperation in taskRegion.LogOperations) {
                    if (!rtnValue)
                        break;

                    moduleId = logOperation.ModuleID;

                    if (logOperation.Load != null) {
                        loadNumber = logOperation.Load.Number.ToString();
                        loadName = logOperation.Load.Name.ToString();

                        if (logOperation.Load.LoadDestination != null)
                            destination = logOperation.Load.LoadDestination.Name.ToString();
                    } else
                        System.Diagnostics.Debug.WriteLine("Load = NULL");

                    // Chemical and fertilizer products and operations without a crop variety leave
                    // the crop, variety and product unchanged.
                    if (!(logOperation.Product is IChemical) && !(logOperation.Product is IFertilizer) && logOperation.CropVariety != null) {
                        variety = logOperation.CropVariety;

                        if (variety != null)
                            varietyName = variety.Name;

                        crop = logOperation.Crop;
                        cropName = crop.Name;

                        // The product key is "com" plus the crop ID, so all blocks share one
                        // commodity per crop and a product already in the summary is reused.
                        prod = loader.Summary.Products["com" + crop.ID.ToString()];

                        if (prod == null) {
                            ImpsCommodityUOM commodityUOM = null;

                            // Without a crop weight, the commodity is pound to pound, and its
                            // factor comes from converting 1.0 in the Deere unit "lb1lb-1". With a
                            // weight, it is pound per bushel, converted from the crop weight's own
                            // unit. A missing standard payable moisture becomes 1.0.
                            if (crop.Weight == null) {
                                commodityUOM = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound,
                                    _UOMFactory.Convert(1.0, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor("lb1lb-1"), MPS_UOM_Units.uomNone), _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound)),
                                    crop.StandardPayableMoisture == null ? 1.0 : crop.StandardPayableMoisture.SourceValue, true, false);
                            } else {
                                commodityUOM = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomBushel,
                                    _UOMFactory.Convert(crop.Weight.SourceValue, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor(crop.Weight.SourceUnitOfMeasure.DomainID), MPS_UOM_Units.uomNone), _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomBushel)),
                                    crop.StandardPayableMoisture == null ? 1.0 : crop.StandardPayableMoisture.SourceValue, false, false);
                            }

                            // Set on both branches before the product is added.
                            commodityUOM.CalcAsTurnout = true;

                            prod = loader.AddProductEx("com" + crop.ID.ToString(), crop.Name, "", (ImpsUOM)commodityUOM,
                                FODM_ProductTypes.mpsProductTypeCommodity, FODM_ProductForms.FODM_ProductForm_Dry, null);
                        }
                    }

                    // Only a meter whose VRColumn domain is "vrYieldMass" sets calibration and
                    // turnout; a meter without a Turnout keeps the previous turnout.
                    foreach (IMeter logMeter in logOperation.Meters) {
                        if (logMeter.MeasuredElement != null) {
                            IMeasuredElement measuredElement = logMeter.MeasuredElement;

                            if (measuredElement.VRColumn != null) {
                                if (measuredElement.VRColumn.RepresentationDomainId == "vrYieldMass") {
                                    calibration = measuredElement.Calibration;
                                    if (measuredElement.Turnout != null)
                                        turnout = measuredElement.Turnout.SourceValue;
                                }
                            } else
                                System.Diagnostics.Debug.Print("Meter with null VRColumn: " + logMeter.ID);
                        }
                    }
                    // These checks run after every operation: a negative calibration becomes 0 and
                    // a negative turnout becomes 37.
                    if (calibration < 0)
                        calibration = 0;

                    if (turnout < 0)
                        turnout = 37;
                }

                // Field stays null when the setup has a null or empty field list.
                field = null;

                if (logBlock.ConfigBlock.Setup.Fields != null) {
                    // Every farm and field is added, and each field is placed under its farm's ID.
                    // The region then uses the first setup field, looked up in the summary by ID,
                    // not the last one added.
                    foreach (IFarm farmItem in logBlock.ConfigBlock.Setup.Farms) {
                        farm = loader.AddDomain(farmItem.ID.ToString(), farmItem.Name, FODM_DomainTypes.FODM_DomainType_Farm, "", "");
                    }

                    foreach (IField fieldItem in logBlock.ConfigBlock.Setup.Fields) {
                        field = loader.AddDomain(fieldItem.ID.ToString(), fieldItem.Name, FODM_DomainTypes.FODM_DomainType_Field, fieldItem.Farm.ID.ToString(), "");
                    }

                    if (logBlock.ConfigBlock.Setup.Fields.Count > 0) {
                        IField fld = logBlock.ConfigBlock.Setup.Fields[0];
                        field = loader.Summary.Domains[fld.ID.ToString()];
                    }
                }

                // An empty load number falls back to the variety name before the device properties
                // are written.
                if (loadNumber.Length == 0)
                    loadNumber = varietyName;

                loader.UpdateDeviceProperty("SerialNumber", deviceSN);
                // Farm and Field come from this file's Properties, not from the setup.
                loader.UpdateDeviceProperty("Farm", Properties["Farm"].Value);
                loader.UpdateDeviceProperty("Field", Properties["Field"].Value);
                loader.UpdateDeviceProperty("Commodity", cropName);
                loader.UpdateDeviceProperty("Variety", varietyName);
                // "N0" rounds to a whole number with group separators: a calibration of 1234.6 is
                // shown as "1,235" in a culture that groups with commas.
                loader.UpdateDeviceProperty("Calibration", calibration.ToString("N0"));
                loader.UpdateDeviceProperty("TurnOut", turnout.ToString("N0"));
                loader.UpdateDeviceProperty("Module", moduleId);
                loader.UpdateDeviceProperty("Load", loadName);
                loader.UpdateDeviceProperty("LoadNumber", loadNumber);
                // Prefers the variety name and falls back to the load number.
                loader.UpdateDeviceProperty("LoadVar", varietyName.Length > 0 ? varietyName : loadNumber);
                loader.UpdateDeviceProperty("Destination", destination);

                // With IgnoreLoads set to "true" in any case, the load number is cleared and then
                // replaced by the variety name, so loads of one variety share a key.
                if (_parameters.Get("IgnoreLoads").Equals("true", StringComparison.OrdinalIgnoreCase)) {
                    loadNumber = "";
                }

                if (loadNumber.Length == 0)
                    loadNumber = varietyName;

                // For example, stream "A", farm "F1", field "N", crop "Cotton" and variety "V"
                // with loads ignored give "A|F1|N|Cotton|V|V".
                string key = _stream.Name + "|" + Properties["Farm"].Value + "|" + Properties["Field"].Value + "|" + cropName + "|" + varietyName + "|" + loadNumber;

                string regionKey = "";

                // With MergeRegions "true", the first block with a key records its task region ID,
                // and later blocks with the same key reuse it, so their sites land in one region.
                if (_parameters.Get("MergeRegions").Equals("true", StringComparison.OrdinalIgnoreCase)) {
                    regionKey = (string)regionKeys[key];

                    if (regionKey == null) {
                        regionKey = taskRegion.ID.ToString();

                        regionKeys.Add(key, regionKey);
                    }
                } else {
                    regionKey = taskRegion.ID.ToString();
                }

                System.Diagnostics.Debug.WriteLine(key);

                // The task name comes from Properties and becomes "Unknown Task" when Properties
                // has no Task.
                IfoRegionLoader regionLoader = loader.GetRegion(regionKey, (int)FODM_RegionTypes.FODM_RTYPE_LOGGING, field, (Properties["Task"] == null ? "Unknown Task" : Properties["Task"].Value));

                System.Diagnostics.Debug.WriteLine(loader.Summary.Regions.Count.ToString());

                // A region with no machine uses is treated as new. It gets the machine, the
                // product use and a link to the container use at index 1 with factor 1.0. The
                // sensor keys match the "GS2Picker" machine and the "/CottonFlow" and "/Turnout"
                // sensors made in GetMachine.
                if (regionLoader.Region.MachineUses.Count == 0) {
                    regionLoader.AddMachineUse(mach, null, "", true);

                    flowValue = regionLoader.Region.SensorUses["GS2Picker/CottonFlow"].Value;
                    turnoutValue = regionLoader.Region.SensorUses["GS2Picker/Turnout"].Value;

                    IfoProductUse prodUse = regionLoader.AddProductUse(prod);
                    IfoContainerUse bin = regionLoader.Region.ContainerUses[1];

                    regionLoader.LinkProductToContainer(prodUse, bin, 1.0);
                } else {
                    flowValue = regionLoader.Region.SensorUses["GS2Picker/CottonFlow"].Value;
                    turnoutValue = regionLoader.Region.SensorUses["GS2Picker/Turnout"].Value;
                }

                // Written once per block, so every site of the block carries the same turnout.
                turnoutValue.Value = turnout;

                // Reads shapes from the start. MoveToNextShape is called before rtnValue is
                // checked, so the shape on which the callback returned false still gets its site.
                logBlock.ConfigBlock.TaskRegion.SpatialLayer.ResetShapeCursor();

                while (logBlock.ConfigBlock.TaskRegion.SpatialLayer.MoveToNextShape() && rtnValue) {
                    #region Progress

                    if (callback != null) {
                        // The check uses the count before the increment, and the count goes on
                        // from the file's earlier blocks. At the file's first report counter is
                        // already 1, and with counter 101 and recordCount 1000 the integer share
                        // is 10, added to fileIdx.
                        if ((counter++ % 100) == 0) {
                            double Progress = fileIdx + (counter * 100) / recordCount;

                            System.Diagnostics.Debug.WriteLine("Progress: " + Progress.ToString());

                            rtnValue = callback.Progress(Progress);
                        }
                    }

                    #endregion

                    // Each shape starts as mappable, and a missing flow value or a section that is
                    // off changes it below.
                    state = TorraNor.COM.FODM.FODM_MappableStates.mpsMappable;

                    // Sums the widths of the "on" sections of yield-mass meters, each divided by
                    // 10 and loaded as centimetres: two sections of 1016 each give 203.2.
                    double areaWorkedWidth = 0.0;

                    foreach (ILogOperation logOperation in taskRegion.LogOperations) {
                        foreach (IMeter logMeter in logOperation.Meters) {
                            if (logMeter.HasRates) {
                                if (logMeter.MeasuredElement.VRColumn != null && logMeter.MeasuredElement.VRSpatialColumn.Value != null) {
                                    VariableRepresentationColumn measuredColumn = logMeter.MeasuredElement.VRSpatialColumn;

                                    ISpatialValueRepresentationNumber val = (ISpatialValueRepresentationNumber)logMeter.MeasuredElement.VRSpatialColumn.Value;

                                    if (measuredColumn.RepresentationDomainId.Equals("vrYieldMass")) { 
                                        foreach (ISection section in logMeter.Sections) {
                                            // workingState ends up with the state of the last
                                            // section seen, and it keeps that value into the next
                                            // shape when no section is visited.
                                            if (section.RecordingState == JohnDeere.EIC.Models.RCD.Enums.RecordingState.On) {
                                                workingState = true;
                                                areaWorkedWidth = areaWorkedWidth + (section.Width.SourceValue / 10.0);
                                            } else
                                                workingState = false;
                                        }

                                        // A shape without a yield value gets a flow of 0 and is
                                        // marked not available.
                                        if (val.Value != null)
                                        {
                                            flowValue.LoadValue(val.Value.SourceValue, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
                                        } else {
                                            flowValue.LoadValue(0, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
                                            state = TorraNor.COM.FODM.FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }
                                } else if (logMeter.MeasuredElement.DTColumn != null && logMeter.MeasuredElement.DTSpatialColumn.Value != null) {
                                    ISpatialValueDefinedType val = (ISpatialValueDefinedType)logMeter.MeasuredElement.DTSpatialColumn.Value;
                                }
                            }
                        }
                    }

                    TimeSpan sinceEpoch = logBlock.ConfigBlock.TaskRegion.SpatialLayer.Time.Subtract(Jan1st1970);

                    // Fractional seconds are kept, since TotalSeconds is a double.
                    time = sinceEpoch.TotalSeconds;

                    IPointShape shape = (IPointShape)logBlock.ConfigBlock.TaskRegion.SpatialLayer.CurrentShape;

                    x = shape.X.TargetValue;
                    y = shape.Y.TargetValue;

                    // The heading is cast to short, which drops any fraction.
                    heading = (short)logBlock.ConfigBlock.TaskRegion.SpatialLayer.Heading.Number.TargetValue;

                    // Each site counts as one second, distance and elevation are loaded in metres,
                    // and width in centimetres.
                    durationValue.LoadValue(1.0, MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                    distanceValue.LoadValue(logBlock.ConfigBlock.TaskRegion.SpatialLayer.DeltaDistance.Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    elevationValue.LoadValue(logBlock.ConfigBlock.TaskRegion.SpatialLayer.Elevation.Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    widthValue.LoadValue(areaWorkedWidth, MPS_UOM_Units.uomCentimeter, MPS_UOM_Units.uomNone);

                    // A section that is off overrides not available, giving not mappable.
                    if (!workingState)
                        state = TorraNor.COM.FODM.FODM_MappableStates.mpsNotMappable;

                    regionLoader.AddFCDSite(x, y, time, state, workingState, heading, durationValue, distanceValue, widthValue, elevationValue);

                    // Update runs after every site rather than once per block.
                    regionLoader.Update();
                }
                // Lets the next block's progress continue from here.
                _shapesRead = counter;
            } catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                rtnValue = false;
            }

            return rtnValue;
        }

        /// <summary>
        /// Registers a "GS2Picker" machine named after the setup machine, or "GS3 Picker" when that
        /// name is missing or blank. It gets a Basket container, a Picker component, a CottonFlow
        /// sensor in pounds per second tied to the basket, and a Turnout sensor in percent. When
        /// AddMachine returns null, the summary's existing "GS2Picker" machine is returned instead.
        /// </summary>
        private IfoMachine GetMachine(IfoSummaryLoader loader, IMachine gsMachine) {
            string mdlName = "GS3 Picker";

            if (gsMachine != null && gsMachine.Name.Trim().Length > 0)
                mdlName = gsMachine.Name;

            IfoMachine rtnMachine = loader.AddMachine("GS2Picker", mdlName, mdlName, true, null, _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0, 0, -7, -12);

            //Add the sensors on each picker .
            if (rtnMachine != null) {
                //add containers
                IfoContainer basket = loader.AddContainer((IfoContainerParent)rtnMachine, "/Basket", "Basket", "Basket", _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomNone));

                //add components
                IfoComponent picker = loader.AddComponent((IfoComponentParent)rtnMachine, "/Picker", "Picker", "Picker", _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0, 0, -5, 0,
                FODM_SourceModes.mpsProduct, FODM_SourceModes.mpsProduct);

                //add sensors
                IfoSensor flowSensor = loader.AddSensor(picker, "/CottonFlow", "CottonFlow", "Mass Flow Rate", "CottonFlow",
                _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond), false, true, null, basket);

                IfoSensor turnoutSensor = loader.AddSensor(picker, "/Turnout", "Turnout", "Turnout sensor", "Turnout",
                _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone), false, true, null, null);


                return rtnMachine;
            }

            rtnMachine = loader.Summary.Machines["GS2Picker"];

            return rtnMachine;
        }

        #region _IfoFile

        /// <summary>
        /// The IfoFile members return fields held by the base class.
        /// </summary>
        public string Key {
            get {return _key;}
        }

        public string FullPath {
            get {return _fullPath;}
        }

        public string Folder {
            get {return _folder;}
        }

        public string Name {
            get {return _name;}
        }

        public string Extension {
            get {return _extension;}
        }

        /// <summary>
        /// Fixed for every file, whatever its content.
        /// </summary>
        public bool Cartesian {
            get {return false;}
        }

        public string ProjectionCode {
            get {return "4326";}
        }

        public IfoProperties Properties {
            get {return _properties;}
        }

        public bool Selected {
            get {return _selected;}
            set {_selected = value;}
        }

        public object Tag {
            get {return _tag;}
            set {_tag = value;}
        }

        #endregion
    }
}
