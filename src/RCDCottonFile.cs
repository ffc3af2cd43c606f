using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.Location;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.EIC.ModelsImpl;
using TorraNor.COM.UOM;
using TorraNor.COM.FODM;

namespace TorraNor.FODDs.eicFOD
{
    public interface _RCDCottonFile
    {
    }

    /// <summary>
    /// Extension to allow building FODs from the cotton harvest portion of RCD files.
    /// </summary>
    [Guid("9D6607C2-1BED-4FED-A970-4DC398A4B176")]
    [ProgId("eicFOD.RCDCottonFile")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class RCDCottonFile : RCDBaseFile, IfoFile, _RCDCottonFile
    {
        // Shapes counted for progress so far in this file, over all its blocks.
        private long _shapesRead = 0;

        internal RCDCottonFile(ILogStream stream, NameValueCollection parameters) : base(stream, parameters)
        {
        }

        protected override Boolean IsValidCore
        {
            get { return _majorTaskType == MajorTaskType.CottonHarvest; }
        }

        protected override Boolean ReadCore(IfoSummaryLoader3 loader, IfoCallBack callback, int fileIdx)
        {
            Boolean fSuccess = true;

            try
            {
                _stream.Import();

                EquipmentDynamicsInfo speedInfo = new EquipmentDynamicsInfo(false, false);
                _stream.ProcessSpatialLayers(speedInfo);

                SortedList regionKeys = new SortedList();

                foreach ( ILogBlock logBlock in _stream.LogBlocks)
                {
                    ILogTaskRegion tskReg1 = logBlock.ConfigBlock.TaskRegion;
                    foreach (ILogOperation logOp in tskReg1.LogOperations)
                    {
                        # if DEBUG
                        System.Diagnostics.Debug.WriteLine(logOp.OperationClass.ToString());
                        # endif
                    }
                }

                long recordCount = 0;
                foreach (ILogBlock logBlock in _stream.LogBlocks)
                {
                    // add the shape count of every active log block
                    recordCount += logBlock.ConfigBlock.TaskRegion.SpatialLayer.ShapeCount;
                }
                _shapesRead = 0;

                foreach (ILogBlock logBlock in _stream.LogBlocks)
                {
                    Boolean harvestFlag = false;
                    ILogTaskRegion logTaskRegion = logBlock.ConfigBlock.TaskRegion;
                    foreach (ILogOperation logOp in logTaskRegion.LogOperations)
                    {
                        if (logOp.OperationClass.ToString().Equals("dtiHarvest"))
                        {
                            harvestFlag = true;
                            break;
                        }
                    }
                    if (harvestFlag)
                    {
                        fSuccess = ReadHarvest(callback, fileIdx, recordCount, loader, logBlock, regionKeys);
                    }
                    if (!fSuccess)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                #if DEBUG
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                #endif
                fSuccess = false;
            }
            finally
            {
                _stream.Release();
            }

            return fSuccess;
        }

        #region Harvest
        private Boolean ReadHarvest(IfoCallBack callback, int fileIdx, long recordCount, IfoSummaryLoader3 loader,
            ILogBlock logBlock, SortedList regionKeys)
        {
            Boolean fSuccess = true;

            FODM_MappableStates mappableState = FODM_MappableStates.mpsMappable;
            Boolean isCounting = true;
            double gpsTime = 0;
            double xVal = 0;
            double yVal = 0;
            Int16 heading = 0;
            long recordNumber = _shapesRead;

            ImpsUOMValue duration = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
            ImpsUOMValue swathWidth = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue distance = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue elevation = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone);
            ImpsUOMValue measure = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);
            ImpsUOMValue turnOutMeasure = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone);

            string farmName = "";
            string cropName = "";
            string varietyName = "";
            string module = "";
            string loadName = "";
            string loadNumber = "";
            string destination = "";

            IfoDomain farmDomain = null;
            IfoDomain fieldDomain = null;
            ICrop crop = null;
            ICropVariety variety = null;
            IfoProduct product = null;

            DateTime origin = new DateTime(1970, 1, 1);
            try
            {
                //
                // Get the setup information
                @ISetup logSetup = logBlock.ConfigBlock.Setup;
                // Internal MachineID, NOT serial number.
                IfoMachine gsMachine = GetMachine(loader, logSetup.Machines.Count > 0 ? logSetup.Machines[0] : null);
                ILogTaskRegion logTaskRegion = logBlock.ConfigBlock.TaskRegion;

                System.Diagnostics.Debug.WriteLine("FieldCount: " + logSetup.Fields.Count);

                // Use the serial number of the machine when there is one,
                // otherwise its display name.
                double calibration = 0.0, turnOut = 0.0;
                string serialNumber = "N/A";

                if (logSetup.Machines.Count > 0)
                    serialNumber = ((logSetup.Machines[0]).SerialNumber.Trim().Length > 0 ? 
                                        (logSetup.Machines[0]).SerialNumber : (logSetup.Machines[0]).Name );

                foreach (ILogOperation logOperation in logTaskRegion.LogOperations)
                {
                    if (!fSuccess) break;
                    module = logOperation.ModuleID;
                    if (logOperation.Load != null)
                    {
                        loadNumber = logOperation.Load.Number.ToString();
                        loadName = logOperation.Load.Name.ToString();
                        if (logOperation.Load.LoadDestination != null)
                            destination = logOperation.Load.LoadDestination.Name.ToString();
                    }
                    else
                        System.Diagnostics.Debug.WriteLine("Load = NULL");

                    if (logOperation.Product is IChemical)
                    {
                    }
                    else if (logOperation.Product is IFertilizer)
                    {
                    }
                    else //check for a cotton object
                    {
                        if (logOperation.CropVariety != null)
                        {
                            variety = logOperation.CropVariety;
                            if (variety != null)
                                varietyName = variety.Name;
                            crop = logOperation.Crop;
                            cropName = crop.Name;

                            //
                            // Get or create the product
                            //                        

                            product = loader.Summary.Products["com" + crop.ID.ToString()];
                            if (product == null)
                            {
                                ImpsCommodityUOM cuom = null;
                                if (crop.Weight == null)
                                    cuom = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound,
                                                MPS_UOM_Units.uomPound,
                                                _UOMFactory.Convert(1.0,
                                                    _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor("lb1lb-1"), MPS_UOM_Units.uomNone),
                                                    _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomPound)),

                                                (crop.StandardPayableMoisture == null ? 1.0 : crop.StandardPayableMoisture.SourceValue),
                                                true,
                                                false);
                                else
                                    cuom = _UOMFactory.GetCommodityUOM(MPS_UOM_Units.uomPound,
                                                MPS_UOM_Units.uomBushel,
                                                _UOMFactory.Convert(crop.Weight.SourceValue,
                                                    _UOMFactory.GetUOM(_UOMFactory.DeereUOMToTorraNor(crop.Weight.SourceUnitOfMeasure.DomainID), MPS_UOM_Units.uomNone),
                                                    _UOMFactory.GetUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomBushel)),
                                                (crop.StandardPayableMoisture == null ? 1.0 : crop.StandardPayableMoisture.SourceValue),
                                                false,
                                                false);
                                cuom.CalcAsTurnout = true;
                                product = loader.AddProductEx("com" + crop.ID.ToString(),
                                                crop.Name,
                                                "",
                                                (ImpsUOM)cuom,
                                                FODM_ProductTypes.mpsProductTypeCommodity,
                                                FODM_ProductForms.FODM_ProductForm_Dry,
                                                null);

                            }
                        }
                    }
                    foreach (IMeter meter in logOperation.Meters) // get the calibration value from the measured element
                    {
                        if (meter.MeasuredElement != null)
                        {
                            IMeasuredElement me = meter.MeasuredElement;
                            if (me.VRColumn != null)
                            {
                                if (me.VRColumn.RepresentationDomainId == "vrYieldMass")
                                {
                                    calibration = me.Calibration;
                                    if ( me.Turnout != null)
                                         turnOut = me.Turnout.SourceValue;
                                }
                            }
                            else
                            {
                                System.Diagnostics.Debug.Print("Meter with null VRColumn: " + meter.ID);
                            }
                        }
                    }
                    // Defaults..., just in case
                    if (calibration < 0.0) calibration = 0.0;
                    if (turnOut < 0.0) turnOut = 37.0;
                }

                fieldDomain = null;
                if (logBlock.ConfigBlock.Setup.Fields != null)
                {
                    foreach (IFarm f in logBlock.ConfigBlock.Setup.Farms)
                    {
                        farmDomain = loader.AddDomain(f.ID.ToString(), f.Name, FODM_DomainTypes.FODM_DomainType_Farm, "", "");
                    }


                    foreach (IField f in logBlock.ConfigBlock.Setup.Fields)
                    {
                        fieldDomain = loader.AddDomain(f.ID.ToString(), f.Name, FODM_DomainTypes.FODM_DomainType_Field, f.Farm.ID.ToString(), "");
                    }
                    if (logBlock.ConfigBlock.Setup.Fields.Count > 0)
                    {
                        IField f1 = logBlock.ConfigBlock.Setup.Fields[0];
                        fieldDomain = loader.Summary.Domains[f1.ID.ToString()];
                    }
                }

                if (loadNumber.Length == 0)
                    loadNumber = varietyName;
                
                //
                // Update the device properties
                //
                loader.UpdateDeviceProperty("SerialNumber", serialNumber );
                loader.UpdateDeviceProperty("Farm", Properties["Farm"].Value);
                loader.UpdateDeviceProperty("Field", Properties["Field"].Value);
                loader.UpdateDeviceProperty("Commodity", cropName);
                loader.UpdateDeviceProperty("Variety", varietyName);
                loader.UpdateDeviceProperty("Calibration", calibration.ToString("N0"));
                loader.UpdateDeviceProperty("TurnOut", turnOut.ToString("N0"));

                loader.UpdateDeviceProperty("Module", module);
                loader.UpdateDeviceProperty("Load", loadName);
                loader.UpdateDeviceProperty("LoadNumber", loadNumber);
                loader.UpdateDeviceProperty("LoadVar", (varietyName.Length > 0 ?
                            varietyName : loadNumber));
                loader.UpdateDeviceProperty("Destination", destination);
                //
                // Get (or create) the Region
                //

                if (_parameters.Get("IgnoreLoads").Equals("true",
                                StringComparison.OrdinalIgnoreCase)) // If the cotton picker automatically ends loads after each pickup run...
                {
                    loadNumber = "";
                }
                if (loadNumber.Length == 0)
                    loadNumber = varietyName;

                string regionKey = _stream.Name + "|" +
                                    Properties["Farm"].Value + "|" +
                                    Properties["Field"].Value + "|" +
                                    cropName + "|" +
                                    varietyName + "|" +
                                    loadNumber;

                string regionId = "";
                if (_parameters.Get("MergeRegions").Equals("true",
                                StringComparison.OrdinalIgnoreCase))
                {
                    regionId = (string)regionKeys[regionKey];
                    if (regionId == null)
                    {
                        regionId = logTaskRegion.ID.ToString();
                        regionKeys.Add(regionKey, regionId);
                    }
                }
                else
                {
                    regionId = logTaskRegion.ID.ToString();
                }

                System.Diagnostics.Debug.WriteLine(regionKey);

                IfoRegionLoader region =
                    loader.GetRegion(regionId, (int)FODM_RegionTypes.FODM_RTYPE_LOGGING,
                    fieldDomain, (Properties["Task"] == null ? "Unknown Task" : Properties["Task"].Value));

                System.Diagnostics.Debug.WriteLine(loader.Summary.Regions.Count.ToString());

                if (region.Region.MachineUses.Count == 0)
                {
                    region.AddMachineUse(gsMachine, null, "", true);
                    measure = region.Region.SensorUses["GS2Picker/CottonFlow"].Value;
                    turnOutMeasure = region.Region.SensorUses["GS2Picker/Turnout"].Value;
                    IfoProductUse pu = region.AddProductUse(product);
                    IfoContainerUse cu = region.Region.ContainerUses[1];
                    region.LinkProductToContainer(pu, cu, 1.0);
                }
                else
                {
                    measure = region.Region.SensorUses["GS2Picker/CottonFlow"].Value;
                    turnOutMeasure = region.Region.SensorUses["GS2Picker/Turnout"].Value;
                }

                turnOutMeasure.Value = turnOut;

                logTaskRegion.SpatialLayer.ResetShapeCursor();
                while (logTaskRegion.SpatialLayer.MoveToNextShape() && fSuccess)
                {
                    //
                    // Cancel?
                    //
                    if (callback != null)
                    {
                        if (recordNumber++ % 100 == 0)
                        {
                            //
                            // Calculate progress
                            //
                            double progress = fileIdx + (recordNumber * 100) / recordCount;
                            System.Diagnostics.Debug.WriteLine("Progress: " + progress.ToString());
                            //
                            // Check for cancellation
                            //
                            fSuccess = callback.Progress(progress);
                        }
                    }

                    mappableState = FODM_MappableStates.mpsMappable;
                    //
                    // Get sensor readings for individual points
                    //

                    double sectionWidth = 0.0;

                    //
                    // Tasks, sensors and calibrations
                    // There could be more than one task defined.
                    //
                    foreach (ILogOperation lo in logTaskRegion.LogOperations)
                    {
                        foreach (IMeter meter in lo.Meters)
                        {
                            if (meter.HasRates)
                            {
                                if (meter.MeasuredElement.VRColumn != null &&
                                    meter.MeasuredElement.VRSpatialColumn.Value != null)
                                {
                                    VariableRepresentationColumn vrColumn = meter.MeasuredElement.VRSpatialColumn;
                                    ISpatialValueRepresentationNumber svrNum;
                                    svrNum = (ISpatialValueRepresentationNumber)meter.MeasuredElement.VRSpatialColumn.Value;

                                    if (vrColumn.RepresentationDomainId.Equals("vrYieldMass"))
                                    {
                                        // The point counts when any section of the meter records.
                                        isCounting = false;
                                        foreach (ISection section in meter.Sections)
                                        {
                                            if (section.RecordingState == JohnDeere.EIC.Models.RCD.Enums.RecordingState.On)
                                            {
                                                isCounting = true;
                                                sectionWidth += section.Width.SourceValue / 10.0;
                                            }
                                        }

                                        if (null != svrNum.Value)
                                        {
                                            measure.LoadValue(svrNum.Value.SourceValue,
                                                                MPS_UOM_Units.uomPound,
                                                                MPS_UOM_Units.uomSecond);
                                        }
                                        else
                                        {
                                            measure.LoadValue(0.0, MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond);

                                            mappableState = FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }
                                }
                                else if (meter.MeasuredElement.DTColumn != null &&
                                    meter.MeasuredElement.DTSpatialColumn.Value != null)
                                {
                                    ISpatialValueDefinedType svrDT = (ISpatialValueDefinedType)meter.MeasuredElement.DTSpatialColumn.Value;
                                }
                            }
                        }
                    }


                    TimeSpan ts = logTaskRegion.SpatialLayer.Time.Subtract(origin);
                    gpsTime = ts.TotalSeconds;

                    IPointShape lpt = (IPointShape)logTaskRegion.SpatialLayer.CurrentShape;

                    xVal = lpt.X.TargetValue;
                    yVal = lpt.Y.TargetValue;

                    heading = (Int16)logTaskRegion.SpatialLayer.Heading.Number.TargetValue;
                    duration.LoadValue(1.0, MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                    distance.LoadValue(logTaskRegion.SpatialLayer.DeltaDistance.Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    elevation.LoadValue(logTaskRegion.SpatialLayer.Elevation.Number.TargetValue, MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone);
                    swathWidth.LoadValue(sectionWidth, MPS_UOM_Units.uomCentimeter, MPS_UOM_Units.uomNone);
            
                    if (isCounting == false)
                        mappableState = FODM_MappableStates.mpsNotMappable;

                    region.AddFCDSite(xVal, yVal, gpsTime, mappableState, isCounting, heading,
                        duration, distance, swathWidth, elevation);

                    region.Update();
                }
                _shapesRead = recordNumber;
            }
            catch (Exception ex)
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
#endif
                fSuccess = false;
            }

            return fSuccess;
        }

        private IfoMachine GetMachine(IfoSummaryLoader loader, IMachine gsMachine)
        {
            string machineName = "GS2 Picker";
            if ((gsMachine != null) && (gsMachine.Name.Trim().Length > 0))
                machineName = gsMachine.Name;

            IfoMachine machine = loader.AddMachine("GS2Picker", machineName, machineName, true, null,
                _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone), 0.0, 0.0, -7.0, -12.0);

            if (machine != null)
            {
                IfoContainer basket = loader.AddContainer((IfoContainerParent)machine, "/Basket", "Basket", "Basket",
                    _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomNone));

                IfoComponent gsPicker = loader.AddComponent((IfoComponentParent)machine, "/Picker", "Picker", "Picker",
                    _UOMFactory.GetUOM(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone),
                    0.0, 0.0, -5.0, 0.0, FODM_SourceModes.mpsProduct, FODM_SourceModes.mpsProduct);

                IfoSensor measure = loader.AddSensor(gsPicker, "/CottonFlow", "CottonFlow", "Mass Flow Rate", "CottonFlow",
                    _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomSecond), false, true, null, basket);

                IfoSensor sensor = loader.AddSensor(gsPicker, "/Turnout", "Turnout", "Turnout sensor", "Turnout",
                    _UOMFactory.GetUOMValue(MPS_UOM_Units.uomPercent, MPS_UOM_Units.uomNone), false, true, null, null);

                return machine;
            }
            else
            {
                machine = loader.Summary.Machines["GS2Picker"];
                return machine;
            }

        }
        #endregion
    }
}
