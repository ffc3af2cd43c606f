using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;

namespace TorraNor.FODDs.eicFOD
{
    public interface _RCDGrainFile
    {
    }

    [System.Runtime.InteropServices.Guid("DB9B0F84-F622-432A-AC77-A102AB8AAC95")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.ProgId("eicFOD.RCDGrainFile")]
    public class RCDGrainFile : RCDBaseFile, IfoFile, _RCDGrainFile
    {
        // Shapes counted for progress so far in this file, over all its blocks.
        private long _shapesRead = 0;

        internal RCDGrainFile(ILogStream stream, NameValueCollection parameters)
            : base(stream, parameters)
        {
        }
        protected override bool IsValidCore
        {
            // Only logs whose major task is grain harvest are handled by this reader.
            get { return _majorTaskType == MajorTaskType.GrainHarvest; }
        }
        protected override bool ReadCore(IfoSummaryLoader3 loader, IfoCallBack callback, int fileIdx)
        {
            bool bResult = true;
            try
            {
                try
                {
                    // Call import to parse the stream.
                    _stream.Import();

                    // Call process layers to create spatial layers out of the data.
                    bool useTransitionFilter = false;
                    // Get returns null for an absent key, so each parameter read with Equals or
                    // ToString here must be present or the outer catch ends the read with bResult
                    // false.
                    if (_parameters.Get("UseStatusTransitionFilter").Equals("true", StringComparison.OrdinalIgnoreCase))
                        useTransitionFilter = true;
                    EquipmentDynamicsInfo ed = new EquipmentDynamicsInfo(useTransitionFilter, false);
                    if (useTransitionFilter)
                    {
                        int delaySeconds;
                        delaySeconds = 0;
                        int.TryParse(_parameters.Get("StatusOnTransitionDelay").ToString(), out delaySeconds);
                        // The transition delays are given in seconds and scaled by 1000, so 2
                        // becomes 2000; an unparsable value leaves delaySeconds at 0.
                        ed.StatusOnTransitionDelay = delaySeconds * 1000;
                        delaySeconds = 0;
                        int.TryParse(_parameters.Get("StatusOffTransitionDelay").ToString(), out delaySeconds);
                        ed.StatusOffTransitionDelay = delaySeconds * 1000;
                    }
                    int delay;
                    delay = 0;
                    int.TryParse(_parameters.Get("OverrideYieldDelay").ToString(), out delay);
                    ed.OverrideYieldDelay = delay;
                    delay = 0;
                    int.TryParse(_parameters.Get("OverrideMoistureDelay").ToString(), out delay);
                    ed.OverrideMoistureDelay = delay;
                    try
                    {
                        // Falls back to processing without equipment dynamics if the overload with
                        // settings throws.
                        _stream.ProcessSpatialLayers(ed);
                    }
                    catch
                    {
                        _stream.ProcessSpatialLayers();
                    }

                    SortedList regionKeys = new SortedList();

                    // Examine log blocks to find those with dtiHarvest and then call function
                    // That loads them into MS objects.

                    foreach (ILogBlock logBlock in _stream.LogBlocks)
                    {
                        // Get task (session) this log belongs to.
                        ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                        
                        // Get operations done in this session.
                        // There is typically only 1 operation in these sessions.
                        foreach (ILogOperation op in taskRegion.LogOperations)
                        {                            
                            System.Diagnostics.Debug.WriteLine(op.OperationClass.ToString());
                        }

                    }

                    // Count the total record counts.
                    long recordCount = 0;
                    // The total shape count across all blocks, harvest or not, is the divisor for
                    // progress.
                    foreach (ILogBlock logBlock in _stream.LogBlocks)
                    {
                        ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                        ILogTaskRegionSpatialShapeLayer spatialLayer = taskRegion.SpatialLayer;
                        recordCount += logBlock.ConfigBlock.TaskRegion.SpatialLayer.ShapeCount;
                    }
                    _shapesRead = 0;

                    foreach (ILogBlock logBlock in _stream.LogBlocks)
                    {
                        bool foundHarvest = false;
                        // Get task (session) this log belongs to.
                        ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;

                        // Get operations done in this session.
                        // There is typically only 1 operation in these sessions.
                        foreach (ILogOperation op in taskRegion.LogOperations)
                        {
                            // Only blocks with an operation whose class is dtiHarvest are loaded;
                            // other blocks are skipped.
                            if (op.OperationClass.ToString().Equals("dtiHarvest"))
                            {
                                foundHarvest = true;
                                break;
                            }
                        }
                        if (foundHarvest)
                        {
                            bResult = ReadHarvest(callback, fileIdx, recordCount, loader, logBlock, regionKeys);
                        }
                        // A false result, from a cancelled progress callback or a block that
                        // failed, stops the remaining blocks.
                        if (!bResult)
                            break;
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                    bResult = false;
                }
            }
            finally
            {
                // The stream is released whether the read succeeds, fails or is cancelled.
                _stream.Release();
            }

            return bResult;
        }

        private bool ReadHarvest(IfoCallBack callback, int fileIdx, long recordCount, IfoSummaryLoader3 loader, ILogBlock logBlock, SortedList regionKeys)
        {
            bool bSuccess = true;

            // information used in the Site records along the way. Some defaulted values for use on errors.
            FODM_MappableStates iMapState = FODM_MappableStates.mpsMappable;  // Default state.

            bool recordingOn = true;
            double seconds = 0;
            double x = 0;
            double y = 0;
            short angle = 0;
            long siteCount = _shapesRead; // Running site count for the file's blocks, used to help call back indicate progress.

            ImpsUOMValue duration = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
            ImpsUOMValue distance = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue swathWidth = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue elevation = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone);
            ImpsUOMValue yield = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
            ImpsUOMValue moisture = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);

            // information that the site looses track of for use along the way.
            String loadNumber = "";
            String recordedVarietyName = "";
            String recordedCommodity = "";
            String loadName = "";
            String destination = "";

            IfoDomain farmDomain = null, fieldDomain = null;
            ICrop cropElement = null;
            ICropVariety cropVarietyElement = null;
            IfoProduct cropProduct = null;


            // Define the start time. All times are specified in (secisec) since 1 Jan 1970...
            DateTime baseTime = new DateTime(1970, 1, 1);

            try
            {
                // Get the log setup
                ISetup logSetup = logBlock.ConfigBlock.Setup;

                // Get the machine for this log/region.
                IfoMachine machine = GetMachine(loader, logSetup.Machines.Count > 0 ? logSetup.Machines[0] : null);  // Only one machine.

                // now create the region and set the machine to use the machine.
                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;

                // Get the calibration values
                double grainCalibration = 0;
                double moistureCalibration = 0;

                // Get the machine serial number (added to lot name)
                String machineSerialNumber = "N/A";
                if( logSetup.Machines.Count > 0 )
                    machineSerialNumber = logSetup.Machines[0].SerialNumber.Trim().Length > 0 ? logSetup.Machines[0].SerialNumber : logSetup.Machines[0].Name;

                // Get the grower this data is setup for.
                String grower = "";
                if (logSetup.Clients.Count > 0)
                    grower = logSetup.Clients[0].Name;

                // Load, crop and calibration values are overwritten by each operation, so with
                // several operations the last one that sets a value wins.
                foreach (ILogOperation operation in taskRegion.LogOperations)
                {
                    // break out of loops if at any point we search for the region failed.
                    if (!bSuccess)
                        break;

                    if (operation.Load != null)
                    {
                        loadNumber = operation.Load.Number.ToString();
                        loadName = operation.Load.Name.ToString();
                        if (operation.Load.LoadDestination != null)
                            destination = operation.Load.LoadDestination.Name.ToString();
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("Load = NULL");
                    }
                    System.Diagnostics.Debug.WriteLine("LoadNumber: " + loadNumber);

                    // First...put together the crop...into a product if necessary. For yield measurements.


                    if (operation.Product is IChemical)
                    {
                    }
                    else if (operation.Product is IFertilizer)
                    {
                    }
                    else
                    {
                        if (operation.CropVariety != null)
                        {
                            cropVarietyElement = operation.CropVariety;
                            if (cropVarietyElement != null)
                                recordedVarietyName = cropVarietyElement.Name;

                            cropElement = operation.Crop;
                            recordedCommodity = cropElement.Name;
                            // Locate/create product to represent crop.
                            cropProduct = loader.Summary.Products["com" + cropElement.ID.ToString()];
                            if (cropProduct == null)
                            {
                                ImpsCommodityUOM uom = null;
                                // Without a crop weight the unit falls back to a one-pound
                                // conversion; without standard payable moisture either branch
                                // takes a moisture of 1.0.
                                if (cropElement.Weight == null)
                                {
									uom = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound,
										_UOMFactory.Convert(1, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor("lb1lb-1"), MPS_UOM_Units.uomNone),
                                            _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound)),
                                                cropElement.StandardPayableMoisture == null ? 1.0 : cropElement.StandardPayableMoisture.SourceValue, true, false);
                                }
                                else
                                {
									uom = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomBushel,
										_UOMFactory.Convert(cropElement.Weight.SourceValue, _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor(cropElement.Weight.SourceUnitOfMeasure.DomainID), MPS_UOM_Units.uomNone),
                                            _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomBushel)),
                                                cropElement.StandardPayableMoisture == null ? 1.0 : cropElement.StandardPayableMoisture.SourceValue, true, false);
                                }

                                cropProduct = loader.AddProductEx("com" + cropElement.ID.ToString(), cropElement.Name, "", (ImpsUOM)uom, FODM_ProductTypes.mpsProductTypeCommodity, FODM_ProductForms.fodmProductFormWet, null);
                            }
                        }
                    }

                    foreach (IMeter mtr in operation.Meters)
                    {
                        if (mtr.MeasuredElement != null)
                        {
                            IMeasuredElement measuredElement = mtr.MeasuredElement;
                            if (measuredElement.VRColumn != null)
                            {
                                if (measuredElement.VRColumn.RepresentationDomainId == "vrYieldWetMass")
                                    grainCalibration = measuredElement.Calibration;
                                else if (measuredElement.VRColumn.RepresentationDomainId == "vrHarvestMoisture")
                                    moistureCalibration = measuredElement.Calibration;
                            }
                        }
                    }
                    // Negative calibrations are clamped to zero before being written as device
                    // properties.
                    if (grainCalibration < 0.0)
                        grainCalibration = 0.0;
                    if (moistureCalibration < 0.0)
                        moistureCalibration = 0.0;
                }

                fieldDomain = null;

                // When Fields is null, fieldDomain stays null and the region is requested without
                // a domain.
                if (logBlock.ConfigBlock.Setup.Fields != null)
                {
                    // Create vineyard domain for Farm.
                    foreach (IFarm farm in logBlock.ConfigBlock.Setup.Farms)
                        farmDomain = loader.AddDomain((farm).ID.ToString(), farm.Name, FODM_DomainTypes.FODM_DomainType_Farm, "", "");

                    // Create the Block/Field domain.
                    foreach (IField field in logBlock.ConfigBlock.Setup.Fields)
                        fieldDomain = loader.AddDomain((field).ID.ToString(), field.Name, FODM_DomainTypes.FODM_DomainType_Field, field.Farm.ID.ToString(), "");

                    // Grab the first item, used to get the domain back to run the region on.
                    if (logBlock.ConfigBlock.Setup.Fields.Count > 0)
                    {
                        IField field = logBlock.ConfigBlock.Setup.Fields[0];
                        fieldDomain = loader.Summary.Domains[field.ID.ToString()];
                    }
                }

                // Load Properties...
                if (_parameters.Get("IgnoreLoads").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    // Clearing the load number drops it from the region key, so merging then spans
                    // loads.
                    loadNumber = "";
                }
                else
                {
                    // When loads are kept but no load number was logged, the variety name stands
                    // in so the region key and lot name still distinguish varieties.
                    if (loadNumber.Length == 0)
                        loadNumber = recordedVarietyName;
                }

                loader.UpdateDeviceProperty("SerialNumber", machineSerialNumber);
                loader.UpdateDeviceProperty("Grower", grower);


                // Properties required to copy out Harvest Log...

                loader.UpdateDeviceProperty("Farm", Properties["Farm"].Value);
                loader.UpdateDeviceProperty("Field", Properties["Field"].Value);
                loader.UpdateDeviceProperty("Commodity", recordedCommodity);
                loader.UpdateDeviceProperty("Variety", recordedVarietyName);
                // Calibrations are formatted with N0, so fractional values are rounded and group
                // separators follow the current culture.
                loader.UpdateDeviceProperty("GrainCalibration", grainCalibration.ToString("N0"));
                loader.UpdateDeviceProperty("MoistureCalibration", moistureCalibration.ToString("N0"));

                // Available to Harvest Log creator parameter for lot name.
                loader.UpdateDeviceProperty("Load", loadName);
                loader.UpdateDeviceProperty("LoadNumber", loadNumber);
                loader.UpdateDeviceProperty("LoadVar", recordedVarietyName.Length > 0 ? recordedVarietyName : loadNumber);
                loader.UpdateDeviceProperty("Filename", Name);
                loader.UpdateDeviceProperty("Destination", destination);


                // Regions obtained from the GS2 often break with state changes and occur despite the fact that the
                // Machine is not moving through the same area. This option allows regions to be merged prevent this.
                String key = _stream.Name + "|" + Properties["Farm"].Value + "|" + Properties["Field"].Value + "|" + recordedCommodity + "|" + recordedVarietyName + "|" + loadNumber;
                String regionKey = "";
                if (_parameters.Get("MergeRegions").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    // With merging on, later blocks with the same key reuse the first block's
                    // TaskRegion ID, so GetRegion hands back the same region and their sites are
                    // appended to it.
                    regionKey = (String)regionKeys[key];
                    if (regionKey == null)
                    {
                        // First time calling it, so get real TaskRegion ID and store it.
                        regionKey = taskRegion.ID.ToString();
                        regionKeys.Add(key, regionKey);
                    }
                }
                else
                {
                    regionKey = taskRegion.ID.ToString();
                }

                // Depends on regionKey: without merging each TaskRegion gets its own region.
                IfoRegionLoader regionLoader = loader.GetRegion(regionKey, (int)FODM_RegionTypes.FODM_RTYPE_LOGGING, fieldDomain, (Properties["Task"] == null ? "Unknown Task" : Properties["Task"].Value));

                // Add machine use only once if needed.
                if (regionLoader.Region.MachineUses.Count == 0)
                {
                    regionLoader.AddMachineUse(machine, (IfoMachineUse)null, "", true);

                    // Sensor uses are read by index here, 1 for the grain flow and 2 for the
                    // moisture, which assumes the machine use adds them in the order GetMachine
                    // creates the sensors.
                    yield = regionLoader.Region.SensorUses[1].Value;
                    moisture = regionLoader.Region.SensorUses[2].Value;

                    IfoProductUse prodUse = regionLoader.AddProductUse(cropProduct);
                    IfoContainerUse cntrUse = regionLoader.Region.ContainerUses[1];
                    // Links the crop product to the grain tank with factor 1.0; cropProduct stays
                    // null when no operation carried a crop variety.
                    regionLoader.LinkProductToContainer(prodUse, cntrUse, 1.0);
                }
                else
                {
                    // on entering the region, need references to these sensoruses...
                    yield = regionLoader.Region.SensorUses[1].Value;
                    moisture = regionLoader.Region.SensorUses[2].Value;
                }

                taskRegion.SpatialLayer.ResetShapeCursor();
                while ((taskRegion.SpatialLayer.MoveToNextShape() && bSuccess))
                {
                    if (callback != null)
                    {
                        // Reports progress on the file's first shape and then every 100th, since
                        // siteCount is incremented after the modulo test; a false return from
                        // Progress stops the shape loop and is returned to ReadCore, which stops
                        // the remaining blocks.
                        if (siteCount++ % 100 == 0)
                        {
                            // The integer division truncates before the add, so progress steps in
                            // whole units; with recordCount 4000 and siteCount 101 it adds
                            // 10100/4000 = 2. A zero recordCount makes this divide by zero, which
                            // the outer catch turns into a failed block.
                            double progress = fileIdx + (siteCount * 100) / recordCount;
                            bSuccess = callback.Progress(progress);
                        }
                    }

                    // The map state is reset for each shape so a missing value on one site does
                    // not carry into the next.
                    iMapState = FODM_MappableStates.mpsMappable;


                    // Grab datapoints for the current shape.
                    double sectionWidth = 0;
                    foreach (ILogOperation op in taskRegion.LogOperations)
                    {
                        foreach (IMeter mtr in op.Meters)
                        {
                            if (mtr.HasRates)
                            {
                                // Grab yield/moisture for sites...
                                if (mtr.MeasuredElement != null && mtr.MeasuredElement.VRColumn != null
                                    && mtr.MeasuredElement.VRSpatialColumn.Value != null)
                                {
                                    VariableRepresentationColumn column = mtr.MeasuredElement.VRSpatialColumn;
                                    ISpatialValueRepresentationNumber spatialValue = (ISpatialValueRepresentationNumber)mtr.MeasuredElement.VRSpatialColumn.Value;
                                    
                                    // Calculate the width of the recording sections.
                                    if (column.RepresentationDomainId.Equals("vrYieldWetMass"))
                                    {
                                        // recordingOn is reset per shape only when a yield column
                                        // is present; if a shape has none it keeps the previous
                                        // shape's state.
                                        recordingOn = false;
                                        foreach (ISection sec in mtr.Sections)
                                        {
                                            if (sec.RecordingState == RecordingState.On)
                                            {
                                                recordingOn = true;
                                                // Section widths are divided by 10 before summing,
                                                // and only sections currently recording count toward
                                                // the working width passed as swathWidth.
                                                sectionWidth += sec.Width.SourceValue / 10.0;
                                            }
                                        }

                                        // Load the status and data into MS objects for the site.
                                        if (null != spatialValue.Value)
                                        {
                                            yield.LoadValue(spatialValue.Value.SourceValue, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
                                        }
                                        else
                                        {
                                            yield.LoadValue(0, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
                                            // A missing yield value is stored as 0 and the site is
                                            // flagged as not available rather than dropped.
                                            iMapState = FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }
                                    else if (column.RepresentationDomainId.Equals("vrHarvestMoisture"))
                                    {
                                        if (null != spatialValue.Value)
                                        {
                                            moisture.LoadValue(spatialValue.Value.SourceValue, MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);
                                        }
                                        else
                                        {
                                            moisture.LoadValue(0, MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);
                                            iMapState = FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }
                                }
                                else if (mtr.MeasuredElement != null && mtr.MeasuredElement.DTColumn != null
                                    && mtr.MeasuredElement.DTSpatialColumn.Value != null)
                                {
                                    ISpatialValueDefinedType type = (ISpatialValueDefinedType)mtr.MeasuredElement.DTSpatialColumn.Value;

                                    if (null != type.Value)
                                    {
                                    }
                                }
                            }
                        }
                    }
                    
                    
                    // Calculate seconds since 1-1-1970 time base.
                    TimeSpan ts;
                    // Shape time is turned into seconds from 1 Jan 1970; the base has unspecified
                    // kind, so the logged time is used as it stands.
                    ts = taskRegion.SpatialLayer.Time.Subtract(baseTime);
                    seconds = ts.TotalSeconds;

                    // Grab spatial data that is guaranteed to be there...
                    IPointShape spatialPt = (IPointShape)taskRegion.SpatialLayer.CurrentShape;

                    // Sites are only added when a heading is present; shapes without one are
                    // skipped entirely, including their yield and moisture values.
                    if (null != taskRegion.SpatialLayer.Heading.Number)
                    {
                        x = spatialPt.X.TargetValue;
                        y = spatialPt.Y.TargetValue;
                        angle = (short)(taskRegion.SpatialLayer.Heading.Number.TargetValue);

                        duration.LoadValue(1, MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                        distance.LoadValue((taskRegion.SpatialLayer.DeltaDistance).Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                        elevation.LoadValue((taskRegion.SpatialLayer.Elevation).Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                        swathWidth.LoadValue(sectionWidth, MPS_UOM_Units.uomCentimeter, MPS_UOM_Units.uomNone);

                        // A shape logged while no yield section was recording is kept but marked
                        // as not mappable instead of mappable.
                        if (recordingOn == false)
                            iMapState = FODM_MappableStates.mpsNotMappable;

                        regionLoader.AddFCDSite(x, y, seconds, iMapState, recordingOn, angle, duration, distance, swathWidth, elevation);
                        // Not really required but it doesnt hurt.
                        regionLoader.Update();
                    }


                }
                _shapesRead = siteCount;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                bSuccess = false;
            }
            return bSuccess;
        }

        private IfoMachine GetMachine(IfoSummaryLoader loader, IMachine gsMachine)
        {
            String machineName = "GS2Combine";
            String machineDescription = "GS2 Combine";
            IfoMachine mach = null;

            if (gsMachine != null)
                if (((JohnDeere.EIC.Models.RCD.INamedEntity<System.Guid>)gsMachine).Name.Trim().Length > 0)
                    machineDescription = ((JohnDeere.EIC.Models.RCD.INamedEntity<System.Guid>)gsMachine).Name;

            // Every log registers the machine under the fixed name GS2Combine; only the
            // description takes the logged machine's name.
            mach = loader.AddMachine(machineName, machineDescription, machineDescription, true, null, _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0, 0, -7.0, -12.0);

            // A null from AddMachine is taken to mean the machine already exists, so it is looked
            // up by name and its container, component and sensors are not added again.
            if (mach != null)
            {
                IfoContainer container = loader.AddContainer((IfoContainerParent)mach, "/GrainTank", "GrainTank", "GrainTank", _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomNone));

                IfoComponent component = loader.AddComponent((IfoComponentParent)mach, "/Separator", "Separator", "Combine separator",
                  _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0, 0, -5, 0, FODM_SourceModes.mpsProduct, FODM_SourceModes.mpsProduct);

                // Grain flow is created before moisture so the region's sensor uses come out as
                // index 1 and 2 in that order.
                IfoSensor grain = loader.AddSensor(component, "/GrainFlow", "Grain Flow", "Mass Flow Rate", "GrainFlow", _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond), false, true, null, container);
                IfoSensor moisture = loader.AddSensor(component, "/GrainMoisture", "Moisture", "Moisture sensor", "GrainMoisture", _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone), false, true, null, null);

                return mach;
            }
            else
            {
                mach = loader.Summary.Machines[machineName];
                return mach;
            }
        }
    }
}
