/*
 * Loads an application-type equipment log stream into a summary loader, one log block at a time.
 * ReadCore imports the stream, adds up the shape counts of all blocks for progress reporting,
 * skips blocks that hold a dtiHarvest operation and hands every other block to ReadAsApplied. For
 * each block, ReadAsApplied first builds the machine tree with GetMachine, then the operator, the
 * farm and field domains and a logging region, and links the machine, its products and the
 * operator to that region. It then walks the block's point shapes and fills the region's sensor
 * values through the SectionMeter cross-references that GetMachine attached to each sensor. The
 * _shapesRead field carries the progress count from one block to the next, and the stream is
 * released once reading ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using JohnDeere.EIC.Models.RCD.Enums;
using Spatial = JohnDeere.EIC.SpatialTools.Interfaces;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Empty interface that RCDAppFile implements alongside IfoFile; it declares no members.
    /// </summary>
    public interface _RCDAppFile
    {
    }

    /// <summary>
    /// Exposes the class to COM under this ProgId and fixed GUID; AutoDispatch gives COM clients a
    /// late-bound dispatch interface built from the public members.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("eicFOD.RCDAppFile")]
    [System.Runtime.InteropServices.Guid("0BAEAEFF-D515-46A8-9DEA-083AA4749EFA")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    public class RCDAppFile: RCDBaseFile, IfoFile, _RCDAppFile
    {
        // Shapes counted for progress so far in this file, over all its blocks.
        private Int64 _shapesRead = 0;

        #region Constructors 

        /// <summary>
        /// Constructs an instance of the <see cref="RCDAppFile"/>.
        /// </summary>
        /// <param name="stream">Reference to the object implementing the 
        /// <see cref="JohnDeere.EIC.Models.RCD.Log.ILogStream"/> interface.
        /// </param>
        /// <param name="parameters">Name-value collection of file
        /// information and parameters.</param>
        /// <seealso cref="Opening"/>
        /// <seealso cref="IsValid"/>
        public RCDAppFile(ILogStream stream,
            System.Collections.Specialized.NameValueCollection parameters)
            : base(stream, parameters)
        {
        }
        #endregion

        /// <summary>
        /// The file is accepted only when the base class's _majorTaskType equals
        /// MajorTaskType.Application; any other task type makes it invalid.
        /// </summary>
        protected override bool IsValidCore
        {
            get
            {
                return _majorTaskType == MajorTaskType.Application;
            }
        }


        /// <summary>
        /// Reads every non-harvest block of the stream into the loader. Returns false when the
        /// callback cancels, when a block fails, or when any exception escapes, and true otherwise.
        /// </summary>
        protected override bool ReadCore(
            IfoSummaryLoader3 loader,
            IfoCallBack callback, int fileIdx)
        {
            bool ContinueReading = true;
            try
            {
                // Import comes first, then the spatial layers are processed, and only after that
                // are LogBlocks enumerated; the loops below depend on that order.
                _stream.Import();
                var equipInfo = new EquipmentDynamicsInfo(false, false);
                _stream.ProcessSpatialLayers(equipInfo);
                // This loop only writes each operation class to debug output and does not affect
                // the result.
                foreach (var logBlock in _stream.LogBlocks)
                {
                    foreach (var log in logBlock.ConfigBlock.TaskRegion.LogOperations)
                    {
                        Debug.WriteLine(log.OperationClass.ToString());
                    }
                }

                // The total covers the shapes of every block, including harvest blocks that are
                // skipped below, and is the denominator of the progress ratio in ReadAsApplied.
                long recordCount = 0;
                foreach (ILogBlock logBlock in _stream.LogBlocks)
                {
                    ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                    recordCount += taskRegion.SpatialLayer.ShapeCount;
                }
                // Restarting the running count at zero keeps progress from continuing where an
                // earlier ReadCore call on this instance stopped.
                _shapesRead = 0;

                foreach (ILogBlock logBlock in _stream.LogBlocks)
                {
                    // A block counts as harvest as soon as any one of its operation classes reads
                    // exactly "dtiHarvest"; such a block is skipped and ContinueReading keeps its
                    // earlier value.
                    var isHarvestBlock = false;
                    ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                    foreach (var log in taskRegion.LogOperations)
                    {
                        if (log.OperationClass.ToString().Equals("dtiHarvest"))
                        {
                            isHarvestBlock = true;
                            break;
                        }
                    }

                    if (!isHarvestBlock)
                    {
                        // fileIdx and recordCount are passed through so the block can report
                        // progress relative to the whole file.
                        ContinueReading = ReadAsApplied(callback, fileIdx, recordCount, loader, logBlock);
                    }

                    // Stops at the first block that returns false, whether from a cancel through
                    // the callback or from a caught exception.
                    if (!ContinueReading) break;
                }
            }
            catch (Exception e)
            {
                // The exception is only logged; the caller sees it as a false return.
                Debug.WriteLine(e.Message);
                ContinueReading = false;
            }
            finally
            {
                // Release runs on success, on cancel and after an exception alike.
                _stream.Release();
            }
            return ContinueReading;
        }

           /// <summary>
           /// Loads one block: it builds the equipment, operator and region, then adds one site per
           /// point shape. Returns false when the progress callback cancels or any exception is
           /// caught, which ends ReadCore's loop over blocks.
           /// </summary>
           private bool ReadAsApplied(IfoCallBack callback, int fileIdx, long recordCount, IfoSummaryLoader3 loader, ILogBlock logBlock)
        {
            bool ContinueReading = true;
            // Only the idle and out-of-bounds rules below move a point away from this default.
            FODM_MappableStates mappableState = FODM_MappableStates.mpsMappable;
            bool IsSwathEngaged = true;
            double fieldElapsedSeconds = 0;
            double vehicleLatitude = 0;
            double vehicleLongitude = 0;
            short vehicleHeading = 0;
            // Starting from _shapesRead makes the progress count run on across blocks instead of
            // restarting at zero for each one.
            Int64 shapeCount = _shapesRead;

            // These four value objects are created once per block and reloaded with each point's
            // numbers before being passed to AddFCDSite.
            ImpsUOMValue uomFieldElapsedTime = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
            ImpsUOMValue uomFieldDistance = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue uomWidth = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue uomElevation = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone);

            IfoDomain foFarm = null;
            IfoDomain foField = null;
            // Shape times are turned into seconds since 1970-01-01, so fieldElapsedSeconds is an
            // absolute time value and not a time since the field was started.
            System.DateTime epoch = new System.DateTime(1970, 1, 1);
            try
            {
                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                // Add equipment to part of summary collection
                //
                var machine = GetMachine(loader, logBlock);
                // GetMachine has already run at this point and attached a SectionMeter to each
                // sensor it created; the point loop below casts those references back.
                var oper = GetOperator(loader, logBlock);
                // The region is created or fetched only after the machine exists, and the machine,
                // products and operator are then linked to it. If GetMachine returned null,
                // reading machine.MaxWidth in the loop throws and the catch ends the block with
                // false.
                var regionLoader = GetLoadedRegion(loader, logBlock, ref foFarm, ref foField, taskRegion);
                AddUserPropertiesToRegion(taskRegion, regionLoader);
                AddMachineToRegion(loader, machine, regionLoader);
                AddOperatorToRegion(loader, oper, regionLoader);

                // The log interval is divided by 1000 and later loaded as seconds, so a source
                // value of 1000 becomes an interval of 1 second for every point.
                double interval = taskRegion.LogInterval.SourceValue / 1000;
                // The units of the delta distance and the elevation are looked up once per block
                // and applied to every point's raw source values.
                MPS_UOM_Units distanceUnit = _UOMFactory.DeereUOMToTorraNor(taskRegion.SpatialLayer.DeltaDistance.SourceUnitOfMeasure.DomainID);
                MPS_UOM_Units elevationUnit = _UOMFactory.DeereUOMToTorraNor(taskRegion.SpatialLayer.Elevation.SourceUnitOfMeasure.DomainID);

                // The cursor is reset before the walk. Because MoveToNextShape is tested before
                // ContinueReading, a cancel still moves the cursor once more, but the loop body
                // does not run again.
                taskRegion.SpatialLayer.ResetShapeCursor();
                while (taskRegion.SpatialLayer.MoveToNextShape() && ContinueReading)
                {
                    // shapeCount goes on from the file's earlier blocks and is bumped only when a
                    // callback is supplied. Without a callback it stays at zero for the whole loop.
                    if (null != callback && (shapeCount++ % 100) == 0)
                    {
                        // progress value is the ratio of the pair count to the total pairs to send
                        // scaled between 0 and 100 and then added to this file's progress value..
                        double progress = fileIdx + (shapeCount * 100) / recordCount;
                        // The ratio is computed as Int64 arithmetic before it becomes a double, so
                        // it is truncated: with recordCount 250 and shapeCount 101, 10100/250
                        // gives 40, and progress is fileIdx + 40. A zero recordCount means no
                        // block has shapes, so this point is never reached.
                        Debug.WriteLine("Progress: " + progress);
                        // The callback's return value decides whether the loop continues; false
                        // ends it before the next shape.
                        ContinueReading = callback.Progress(progress);
                    }

                    // The mappable state is reset for each point. It stays mpsMappable when no idle or
                    // out-of-bounds rule matches.
                    mappableState = FODM_MappableStates.mpsMappable;

                    double materialWidth = 0;
                    int dataCellsEngaged = 0;
                    int dataCellsTotal = 0;
                    // Each sensor use's XREF is cast to SectionMeter. Any other type or a null
                    // reference throws here, and the catch then ends the block.
                    foreach (IfoSensorUse3 sensorUse in regionLoader.Region.SensorUses)
                    {
                        dataCellsTotal++;

                        IEquipmentElement element = ((SectionMeter)sensorUse.Sensor.XREF).Element;
                        
                        Spatial.ISpatialValueRepresentationNumber spatialValue = (Spatial.ISpatialValueRepresentationNumber)element.VRSpatialColumn.Value;
                        // Sensors whose names start with DF_Margin are the down-force sensors
                        // created by ProcessDownForceMeters and AddSectionComponents. Their source
                        // value is multiplied by 0.2248, so 100 is stored as 22.48; all other
                        // sensors keep the raw source value.
                        if (sensorUse.Sensor.Name.StartsWith("DF_Margin"))
                            sensorUse.Value.Value = (double)spatialValue.Value.SourceValue * 0.2248;
                        else
                            sensorUse.Value.Value = (double)spatialValue.Value.SourceValue;

                        // Sensors built with a null section, such as parent sensors of
                        // multi-section meters and down-force parents, leave their engaged state
                        // untouched. For the others, a section recording On marks the component
                        // use engaged and any other state marks it disengaged.
                        ISection section = ((SectionMeter)sensorUse.Sensor.XREF).Section;
                        if (section != null)
                        {
                            if (section.RecordingState == RecordingState.On)
                            {
                                regionLoader.SetComponentUseEngaged(sensorUse.ComponentUse.Key, true);
                                dataCellsEngaged++;
                            }
                            else
                            {
                                regionLoader.SetComponentUseEngaged(sensorUse.ComponentUse.Key, false);
                            }
                        }
                    }

                    // Reads the time of the current shape, since the cursor has just moved.
                    fieldElapsedSeconds = taskRegion.SpatialLayer.Time.Subtract(epoch).TotalSeconds;

                    // The spatial layer is expected to hold point shapes only; any other shape
                    // type makes the cast throw.
                    IPointShape shape = (IPointShape)taskRegion.SpatialLayer.CurrentShape;
                    // Position uses the target values of the shape, while distance and elevation
                    // below use source values together with their own units.
                    vehicleLongitude = shape.X.TargetValue;
                    vehicleLatitude = shape.Y.TargetValue;
                    // Casting the heading to short truncates its fraction, so 359.7 becomes 359.
                    vehicleHeading = (short)((Spatial.ISpatialValueUomNumber)taskRegion.SpatialLayer.Heading).Number.TargetValue;
                    // The width is the machine's full lateral span set in GetBaseMachine. It is
                    // the same for every point and is loaded as inches, the unit GetMachine uses
                    // for offsets.
                    materialWidth = machine.MaxWidth.Value;

                    // Elapsed time is the block's fixed log interval and not the difference
                    // between two shape times.
                    uomFieldElapsedTime.LoadValue(interval, MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                    uomFieldDistance.LoadValue(taskRegion.SpatialLayer.DeltaDistance.Value.SourceValue, distanceUnit, MPS_UOM_Units.uomNone);
                    uomElevation.LoadValue(taskRegion.SpatialLayer.Elevation.Value.SourceValue, elevationUnit, MPS_UOM_Units.uomNone);
                    uomWidth.LoadValue(materialWidth, MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);

                    // The first matching rule wins. With an elapsed time of 1, a distance of 10
                    // gives idle because it is under 12. A distance of 700 over an elapsed time of
                    // 1 gives 700, which is over 600, so the point is marked out of bounds.
                    if (!IsSwathEngaged)
                    {
                        mappableState = FODM_MappableStates.mpsNotMappable;
                    }
                    else if(uomFieldElapsedTime.Value == 0)
                    {
                        // The zero-time test comes before the distance-over-time test, so that
                        // division is never made with an elapsed time of zero.
                        mappableState = FODM_MappableStates.mpsIdle;
                    }
                    else if(uomFieldDistance.Value < 12 || uomWidth.Value<12)
                    {
                        mappableState = FODM_MappableStates.mpsIdle;
                    }
                    else if(uomFieldDistance.Value/uomFieldElapsedTime.Value>600)
                    {
                        mappableState = FODM_MappableStates.mpsOutOfBounds;
                    }

                    // One site is added per shape, using the sensor values and engaged states set
                    // above, and Update is then called for the same point.
                    regionLoader.AddFCDSite(
                        vehicleLongitude,
                        vehicleLatitude,
                        fieldElapsedSeconds,
                        mappableState,
                        IsSwathEngaged,
                        vehicleHeading,
                        uomFieldElapsedTime,
                        uomFieldDistance,
                        uomWidth,
                        uomElevation);

                    regionLoader.Update();
                }
                // The count is stored only after the whole block has been read; after an exception
                // the next block starts again from the previous stored value.
                _shapesRead = shapeCount;
                // Runs once after the last point, following the AddTime call that GetLoadedRegion
                // made with the task region's timestamp.
                regionLoader.Region.Extent.ResetTime();
            }
            catch(Exception  e)
            {
                // The exception ends this block and, through the false return, stops ReadCore from
                // reading any further block.
                Debug.WriteLine(e.Message + "\n" +e.StackTrace);
                ContinueReading = false;
            }
            finally
            {
                Debug.WriteLine("Done with region");
            }
            return ContinueReading;
        }

        /// <summary>
        /// Registers the setup's farms and fields as domains, copies file parameters to device
        /// properties, and returns the logging region for the task region. The ref parameters are
        /// overwritten: foFarm ends as the last farm added, and foField ends as the first field or
        /// stays null.
        /// </summary>
        private IfoRegionLoader GetLoadedRegion(IfoSummaryLoader3 loader, ILogBlock logBlock,
            ref IfoDomain foFarm, ref IfoDomain foField,
            ILogTaskRegion taskRegion)
        {
            foField = null;
            ISetup setup = logBlock.ConfigBlock.Setup;

            if (setup.Fields != null)
            {
                foreach (IFarm farm in setup.Farms)
                {
                    // Every farm is added with its ID as the key; only the domain returned for the
                    // last farm is kept in foFarm.
                    foFarm = loader.AddDomain(farm.ID.ToString(), farm.Name, FODM_DomainTypes.FODM_DomainType_Farm, "", "");
                }
                foreach (IField field in setup.Fields)
                {
                    // Each field domain is keyed by the field ID and parented by its farm's ID
                    // string, which matches the keys used for the farms above.
                    foField = loader.AddDomain(field.ID.ToString(), field.Name, FODM_DomainTypes.FODM_DomainType_Field, field.Farm.ID.ToString(), "");
                    if (foField != null)
                    {
                        // The boundary is read for this field ID from the file's path, using a
                        // model factory rooted at the file's parent directory.
                        foField.BoundaryWKT = eicMachineReader.ReadBoundary(field.ID, _fullPath, JohnDeere.EIC.ModelsImpl.Factories.GS2ModelFactory.Create(System.IO.Directory.GetParent(_fullPath).ToString(), new Guid()));
                    }
                }
                // foField is replaced by the domain of the first field, looked up by key in the
                // summary, so the region attaches to the first field and not to the last one
                // added.
                if (setup.Fields.Count > 0)
                {
                    var f = setup.Fields[0];
                    foField = loader.Summary.Domains[f.ID.ToString()];
                }
            }
            

            // Copies the file's Grower, Farm and Field parameters onto the device; these three are
            // read without a null check, unlike Task below.
            loader.UpdateDeviceProperty("Grower", this.Properties["Grower"].Value);
            loader.UpdateDeviceProperty("Farm", this.Properties["Farm"].Value);
            loader.UpdateDeviceProperty("Field", this.Properties["Field"].Value);

            // Each operation that has a crop overwrites Commodity, so the last such operation
            // decides its value.
            foreach (var op in taskRegion.LogOperations)
            {

                if(op.Crop!= null)
                {
                    loader.UpdateDeviceProperty("Commodity", op.Crop.Name);
                }
            }
            // The task name falls back to "Unknown Task" when the parameters have no Task entry.
            String taskName = "Unknown Task";
            if (this.Properties["Task"] != null) taskName = this.Properties["Task"].Value;

            loader.UpdateDeviceProperty("Task", taskName);
            // The region is keyed by the task region ID and typed as logging, under foField, which
            // is null when the setup lists no fields.
            IfoRegionLoader regionLoader = loader.GetRegion(taskRegion.ID.ToString(),
                (int)FODM_RegionTypes.FODM_RTYPE_LOGGING, foField, taskName);
            Debug.WriteLine(regionLoader.Region.Key+ "    " +loader.Summary.Regions.Count.ToString());
            regionLoader.Region.Notes = taskRegion.Comment;
            // The task region's UTC timestamp is added to the region's time extent.
            regionLoader.Region.Extent.AddTime(taskRegion.UtcTimeStamp);

            return regionLoader;
        }


      
        /// <summary>
        /// Adds a Growth Stage property and one user property per task measurement whose meter has
        /// an element. The element is chosen in the same order as GetBestMeterElement: measured,
        /// then metered, then target.
        /// </summary>
        private static void AddUserPropertiesToRegion(ILogTaskRegion taskRegion, IfoRegionLoader regionLoader)
        {
            regionLoader.Region.UserProperties.Create("GrowthStage", "Growth Stage",taskRegion.GrowthStage);

            foreach (var tm in taskRegion.TaskMeasurements)
            {
                var meter = tm.Meter;
                var element = meter.MeasuredElement;
                if (element == null) element = meter.MeteredElement;
                if (element == null) element = meter.TargetElement;
                if (element != null)
                {
                    // The code drops the first two characters of the domain ID, so a domain ID
                    // such as vrWindSpeed gives the code WindSpeed.
                    string code = element.Representation.DomainID.Substring(2);
                    string name = element.Representation.Name;
                    // "n/a" stays when the spatial value matches none of the three value types
                    // checked below.
                    string  value = "n/a";
                    try
                    {
                        // With a VR column, the value is formatted according to its spatial type.
                        // Without one, the spatial column is read as a defined type, its first
                        // three characters are dropped and a leading WindDirection is removed. For
                        // example, dtiWindDirectionNorth becomes WindDirectionNorth and then
                        // North.
                        if (element.VRColumn != null)
                        {
                            if (element.VRSpatialColumn.Value is Spatial.ISpatialValueRepresentationNumber)
                            {
                                var val = (Spatial.ISpatialValueRepresentationNumber)(element.VRSpatialColumn.Value);
                                value = val.Value.ToString();
                            }
                            else if (element.VRSpatialColumn.Value is Spatial.ISpatialValueUomNumber)
                            {
                                var val = (Spatial.ISpatialValueUomNumber)(element.VRSpatialColumn.Value);
                                value = val.ToString();
                            }
                            else if (element.VRSpatialColumn.Value is Spatial.ISpatialValueDefinedType)
                            {
                                var val = (Spatial.ISpatialValueDefinedType)(element.VRSpatialColumn.Value);
                                value = val.Value.ToString();
                            }
                        }
                        else
                        {
                            if (element.VRSpatialColumn != null)
                            {
                                var val = (Spatial.ISpatialValueDefinedType)(element.VRSpatialColumn.Value);
                                value = val.Value.ToString().Substring(3);
                                if (value.StartsWith("WindDirection")) value = value.Substring(13);
                            }
                        }
                        regionLoader.Region.UserProperties.Create(code, name, value);
                    }
                    catch(Exception  e)
                    {
                            // A failing measurement is only logged; no property is created for it,
                            // and the remaining measurements are still processed.
                            Debug.WriteLine(e.Message + "\r" + e.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the operator to the region only when the region has no operator use yet, with a new
        /// seconds value as the allocation.
        /// </summary>
        private void AddOperatorToRegion(IfoSummaryLoader3 loader, IfoOperator regionOperator, IfoRegionLoader regionLoader)
        {
            if (regionLoader.Region.OperatorUses.Count == 0)
            {
                ImpsUOMValue operatorAllocation = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                regionLoader.AddOperatorUse(regionOperator, operatorAllocation);
            }
        }

        // no region, add first then the end
        // add to region
        private void AddMachineToRegion(IfoSummaryLoader3 loader, IfoMachine machine, IfoRegionLoader regionLoader)
        {
            // A region that already has a machine use is left as it is, so a region reached again
            // from a later block keeps its first machine and product links.
            if (regionLoader.Region.MachineUses.Count == 0)
            {
                // The container uses walked below are read after the machine use has been added.
                regionLoader.AddMachineUse(machine, null, "", true);
                foreach (IfoContainerUse containerUse in regionLoader.Region.ContainerUses)
                {
                    if (containerUse.SensorUses.Count > 0)
                    {
                        IfoProduct product = null;
                        ImpsUOMValue value = null;
                        // The sensor use at index 1 supplies the value whose unit decides the
                        // product's units in GetUnits and the seed form in AddVariety.
                        value = containerUse.SensorUses[1].Value;

                        ILogOperation log = null;

                        // A null container XREF marks an operation with more than one rate meter,
                        // where GetMachine set the top container's XREF to null. In that case the
                        // operation is taken from the child container at index 1, whose XREF
                        // GetSubParts set to the operation.
                        if (containerUse.Container.XREF == null)
                            // maybe I need to deal with the case where there isnt an xref at this level
                            log = (ILogOperation)containerUse.Container.Containers[1].XREF;
                        else
                            log = (ILogOperation)containerUse.Container.XREF;

                        if (log != null)
                        {
                            Debug.WriteLine(log.OperationClass.ToString());
                            // The three checks run in order and each non-null result overwrites
                            // product, so a crop variety outranks a mix, and a mix outranks a
                            // plain product.
                            if (log.Product != null) product = AddProduct(loader, log.Product, value);
                            if (log.ProductMixUse != null) product = AddProductMix(loader, log.ProductMixUse, value);
                            if (log.CropVariety != null)
                            {
                                product = AddVariety(loader, log.CropVariety, value);
                                ICrop crop = log.Crop;
                                // The crop is keyed as "crp" followed by its ID.
                                if (crop!= null) loader.AddCrop("crp" + crop.ID,crop.Name,crop.Name);
                            }

                            if (product != null)
                            {
                                // A plain product is linked to the container with share 1, reusing
                                // the region's existing product use for that key when there is
                                // one.
                                if (product.ProductType != FODM_ProductTypes.mpsProductType_Mix)
                                {
                                    IfoProductUse productUse = regionLoader.Region.ProductUses[product.Key];
                                    if (productUse == null)
                                    {
                                        productUse = regionLoader.AddProductUse(product);
                                    }

                                    if (productUse != null)
                                    {
                                        IfoContainerProductUse x = regionLoader.LinkProductToContainer(productUse, containerUse, 1);
                                    }
                                }
                                else
                                {
                                    // For a mix, the container capacity is loaded with 0 in the
                                    // mix quantity's numerator unit. Each element's quantity,
                                    // converted to that product's application unit, is then
                                    // divided by the mix quantity and 0.00001 is added. An element
                                    // of 2 in a mix of 10 gets a share of 0.20001.
                                    containerUse.Container.Capacity.LoadValue(0, product.MixElements.MixQuantity.Numerator, MPS_UOM_Units.uomNone);
                                    foreach (IfoMixElement element in product.MixElements)
                                    {
                                        double share = element.Quantity.Convert(element.Product.AppUOM.Numerator, 1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone) / product.MixElements.MixQuantity.Value + 0.00001;
                                        IfoProductUse productUse = regionLoader.Region.ProductUses[element.Product.Key];
                                        if (productUse == null)
                                        {
                                            productUse = regionLoader.AddProductUse(element.Product);
                                        }

                                        if (productUse != null)
                                        {
                                            IfoContainerProductUse x = regionLoader.LinkProductToContainer(productUse, containerUse, share);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the measured element, else the metered element, else the target element, and
        /// null when the meter has none of the three.
        /// </summary>
        private IEquipmentElement GetBestMeterElement(IMeter meter)
        {
            IEquipmentElement element = meter.MeasuredElement;
            if (element == null) element = meter.MeteredElement;
            if (element == null) element = meter.TargetElement;
            return element;
        }
        private ImpsUOMValue GetBestMeterUOM(IMeter meter)
        {
            IEquipmentElement element = GetBestMeterElement(meter);
            if (element != null)
            {
                return GetElementUOM(element);
            }
            return null;
        }
        /// <summary>
        /// Returns null when there is no element or no VR column. A column whose unit domain ID is
        /// "N" maps to a count with no denominator; any other unit is converted from the column's
        /// source unit.
        /// </summary>
        private ImpsUOMValue GetElementUOM(IEquipmentElement element)
        {
            if (element != null && element.VRColumn != null)
            {
                if (element.VRColumn.SourceUnitOfMeasure.DomainID == "N")
                    return _UOMFactory.GetUOMValue(MPS_UOM_Units.uomCount, MPS_UOM_Units.uomNone);
                else
                    return _UOMFactory.DeereUOMToTorraNorUOMValue(element.VRColumn.SourceUnitOfMeasureDomainId, 0);
            }
            return null;
        }
        /// <summary>
        /// A meter is a rate meter only when its unit has a denominator. Per-area units qualify,
        /// whereas counts and meters without a unit never do.
        /// </summary>
        private bool IsMeterRate(IMeter meter)
        {
            ImpsUOMValue uom = GetBestMeterUOM(meter);
            if (uom != null)
            {
                return uom.Denominator != MPS_UOM_Units.uomNone;
            }
            return false;
        }
        /// <summary>
        /// A meter is enabled when the operation has no product info use or an empty section list,
        /// or when at least one of the meter's section IDs appears in that list.
        /// </summary>
        private bool IsMeterEnabled(ILogOperation log, IMeter meter)
        {
            if (log.ProductInfoUse != null)
            {
                if (log.ProductInfoUse.Sections.Count > 0)
                {
                    foreach (ISection s1 in log.ProductInfoUse.Sections)
                    {
                        foreach (ISection s2 in meter.Sections)
                        {
                            if (s1.ID == s2.ID) return true;
                        }
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the lateral span, in inches, over every section of every rate meter of the
        /// operation. Sections at 10 with width 20 and at 40 with width 20 give edges 0 and 50, so
        /// the offset is 25 and the width 50. With no rate sections, MaxValue plus MinValue yields
        /// an offset of 0, and MinValue minus MaxValue overflows to negative infinity, which
        /// GetMachine replaces with the machine width.
        /// </summary>
        private void GetComponentPosition(ILogOperation log, out double outWidth, out double outLatOff, out double outInlOff)
        {
            double minLatOff = System.Double.MaxValue;
            double maxLatOff = System.Double.MinValue;
            var inUOM = _UOMFactory.DeereUOMToTorraNorUOM("in"); // this might need to change to be the device schema's unit
            double latOff, wid, val;
            foreach (var meter in log.Meters)
            {
                if (IsMeterRate(meter))
                {
                    foreach (ISection section in meter.Sections)
                    {
                        latOff = _UOMFactory.DeereUOMToTorraNorUOMValue(section.LateralOffset.SourceUnitOfMeasure.DomainID, section.LateralOffset.SourceValue).Convert(inUOM.Unit, 1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                        wid = _UOMFactory.DeereUOMToTorraNorUOMValue(section.Width.SourceUnitOfMeasure.DomainID, section.Width.SourceValue).Convert(inUOM.Unit, 1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                        val = latOff - (wid / 2);
                        if (val < minLatOff) minLatOff = val;
                        val = latOff + (wid / 2);
                        if (val > maxLatOff) maxLatOff = val;
                    }
                }
            }
            outLatOff = (maxLatOff + minLatOff) / 2;
            outWidth = (maxLatOff - minLatOff);
            outInlOff = 0;
        }

        /// <summary>
        /// Works like GetComponentPosition for a single meter. A non-rate meter leaves the limits
        /// untouched and so gives an offset of 0 and a width of negative infinity.
        /// </summary>
        private void GetMeterPosition(IMeter m, out double outWidth, out double outLatOff, out double outInlOff)
        {
            double minLatOff = System.Double.MaxValue;
            double maxLatOff = System.Double.MinValue;
            var inUOM = _UOMFactory.DeereUOMToTorraNorUOM("in"); // this might need to change to be the device schema's unit

            if (IsMeterRate(m))
            {
                double latOff, wid, val;
                foreach (ISection section in m.Sections)
                {
                    latOff = _UOMFactory.DeereUOMToTorraNorUOMValue(section.LateralOffset.SourceUnitOfMeasure.DomainID, section.LateralOffset.SourceValue).Convert(inUOM.Unit, 1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    wid = _UOMFactory.DeereUOMToTorraNorUOMValue(section.Width.SourceUnitOfMeasure.DomainID, section.Width.SourceValue).Convert(inUOM.Unit, 1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    val = latOff - (wid / 2);
                    if (val < minLatOff) minLatOff = val;
                    val = latOff + (wid / 2);
                    if (val > maxLatOff) maxLatOff = val;
                }
            }
            outLatOff = (maxLatOff + minLatOff) / 2;
            outWidth = (maxLatOff - minLatOff);
            outInlOff = 0;
        }

        /// <summary>
        /// Finds the summary's operator whose name matches the task region's operator, or adds one
        /// carrying a LicenseID property, then stores the license number on it and on the device.
        /// Returns null when the task region has no operator or when an exception is caught.
        /// </summary>
        private IfoOperator GetOperator(IfoSummaryLoader loader, ILogBlock logBlock)
        {
            try
            {
                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;

                IfoOperator foOper = null;
                IfoProperty foLicenseID = null;

                // Only the name is compared; the ID does not matter for an operator that already
                // exists.
                foreach (IfoOperator op in loader.Summary.Operators)
                {
                    if(taskRegion.Operator!=null)
                    {
                        if (op.Name == taskRegion.Operator.Name)
                        {
                            foOper = op;
                            break;
                        }
                    }
                }
                if (taskRegion.Operator != null)
                {
                    if (foOper == null)
                    {
                        foOper = loader.AddOperator(taskRegion.Operator.ID.ToString(), taskRegion.Operator.Name.ToString(), taskRegion.Operator.Name.ToString()); ;

                        // The summary keeps one shared LicenseID property, found by Key and
                        // created only when missing; it is then added to the new operator.
                        foreach (IfoProperty prop in loader.Summary.Properties)
                        {
                            if (prop.Key == "LicenseID")
                            {
                                foLicenseID = prop;
                                break;
                            }
                        }

                        if (foLicenseID == null) foLicenseID = loader.Summary.Properties.Create("LicenseID", "LicenseID", "LicenseID");
                        foOper.Properties.Add(foLicenseID);
                    }

                    // Here the operator's own properties are searched by Name, not Key, before the
                    // license number is written.
                    foreach (IfoProperty prop in foOper.Properties)
                    {
                        if (prop.Name == "LicenseID")
                        {
                            foLicenseID = prop;
                            break;
                        }
                    }
                    foOper.Properties[foLicenseID.Key].Value = taskRegion.Operator.LicenseNumber;
                    loader.UpdateDeviceProperty("LicenseID", taskRegion.Operator.LicenseNumber);
                }

                return foOper;
            }
            catch(Exception  e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Builds the machine tree for one block: a base machine sized to all sections, one
        /// component and container per operation, sensors for the enabled rate meters, and
        /// down-force sensors last. Every sensor gets a SectionMeter XREF, which ReadAsApplied
        /// reads per point. Returns null on any exception.
        /// </summary>
        private IfoMachine GetMachine(IfoSummaryLoader loader, ILogBlock logBlock)
        {
            try
            {
                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                ImpsUOM inUOM = _UOMFactory.DeereUOMToTorraNorUOM("in"); // this might need to change to be the device schema's unit
                // The limits start at 0, so the span always includes the navigation reference
                // point. A single section at 30 with width 40 has edges 10 and 50, and min stays
                // 0, which makes the width 50.
                double minLatOff = 0;
                double maxLatOff = 0;
                double inlineOff = 0;
                GetMachineLimits(logBlock, inUOM, ref minLatOff, ref maxLatOff, ref inlineOff);

                // get setup
                // use the first machine -- this should really be the complete stack
                ISetup setup = logBlock.ConfigBlock.Setup;
                string serialNumber = "N/A";
                string machineName = "Unknown Machine";
                if (setup.Machines.Count > 0) {
                    // Only the first machine in the setup is used. A blank serial number is
                    // replaced by the machine name, and an empty name keeps "Unknown Machine".
                    serialNumber = (setup.Machines[0].SerialNumber.Trim().Length > 0 ? setup.Machines[0].SerialNumber : setup.Machines[0].Name);
                    if(setup.Machines[0].Name.Length > 0) machineName = setup.Machines[0].Name;
                    }
                loader.UpdateDeviceProperty("SerialNumber", serialNumber);
                // create top level machine
                IfoMachine baseMachine = GetBaseMachine(loader, inUOM, minLatOff, maxLatOff, inlineOff,machineName);
                int seedingOperations = GetSeedingOperationCount(taskRegion);

                IfoComponent seedingComponent = null;
                IfoContainer seedingHopperContainer = null;
                // A shared Seeding component and Hoppers container are created only for more than
                // one seeding operation; with one or none, seeding parts hang directly from the
                // base machine.
                if (seedingOperations > 1)
                {
                    // create seeding container
                    seedingComponent = loader.AddComponent(baseMachine, "Seeding", "Seeding", "",
                        inUOM, 0, maxLatOff - minLatOff, 0, 0, FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);
                    seedingHopperContainer = loader.AddContainer(baseMachine, "Hoppers", "Seed Hoppers", "", _UOMFactory.GetUOMValue2(MPS_UOM_Units.uomNone));
                }
                int idx = 0;
                foreach (var log in taskRegion.LogOperations)
                {
                    idx++;
                    Debug.WriteLine(log.OperationClass.ToString());
                    double width = 0;
                    double latOff = 0;
                    double inlOff = 0;

                    GetComponentPosition(log, out width, out latOff, out inlOff);

                    IfoComponentParent componentParent = null;

                    if (log.OperationClass.ToString() == "dtiSeeding")
                    {
                        componentParent = seedingComponent == null ? (IfoComponentParent)baseMachine : (IfoComponentParent)seedingComponent;
                    }
                    else
                    {
                        componentParent = baseMachine;
                    }
                    FODM_SourceModes fodmWidthSource = FODM_SourceModes.mpsManualEntry;
                    // An infinite width comes from GetComponentPosition when the operation has no
                    // rate sections. The machine's full width is used instead, and the source mode
                    // is marked as machine.
                    if (double.IsInfinity(width))
                    {
                        width = baseMachine.MaxWidth.Value;
                        fodmWidthSource = FODM_SourceModes.mpsMachine;
                    }
                    // The component code joins the operation class and its ID, and the name drops
                    // the first three characters of the class, so dtiSeeding is named Seeding.
                    IfoComponent comp = loader.AddComponent(componentParent, log.OperationClass.ToString()+log.ID.ToString(),
                        log.OperationClass.ToString().Substring(3), "", inUOM, latOff, width, inlOff, 0, fodmWidthSource, FODM_SourceModes.mpsNone);
                    if (comp != null)
                    {
                        IfoContainerParent containerParent = null;
                        if (log.OperationClass.ToString() == "dtiSeeding")
                        {
                            containerParent = seedingHopperContainer == null ? (IfoContainerParent)baseMachine : (IfoContainerParent)seedingHopperContainer;
                        }
                        else
                        {
                            containerParent = baseMachine;
                        }

                        IfoContainer container = loader.AddContainer(containerParent,
                            "Container"+log.ID.ToString(), "Container"+log.ID.ToString(),"",_UOMFactory.GetUOMValue2(MPS_UOM_Units.uomNone));
                        // Counting rate meters decides the container layout. With one or no rate
                        // meter, the container points at the operation itself; with more, its XREF
                        // is null and GetSubParts gives each meter its own child container that
                        // points at the operation.
                        int meterCount = 0;
                        foreach (IMeter meter in log.Meters)
                        {
                            if (IsMeterRate(meter)) meterCount++;
                        }

                        // let multiple meters assign any number of containers to a single top level entry
                        if (!(meterCount > 1))
                        {
                            container.XREF = log;
                        }
                        else
                        {
                            container.XREF = null;
                        }
                        // Down-force meters are held back and handled after all other meters,
                        // because their slave sensors are placed on the "Sensor"+section ID
                        // components that AddSectionComponents creates for the seed meters.
                        List<IMeter> downForceMeters = new List<IMeter>();

                        foreach (IMeter meter in log.Meters)
                        {
                            IEquipmentElement element = GetBestMeterElement(meter);
                            // A meter without any element is no down-force meter; the null check
                            // below then skips it.
                            if (element != null && element.Representation.DomainID.StartsWith("vrDownForce", StringComparison.OrdinalIgnoreCase))
                            {
                                downForceMeters.Add(meter);
                            }
                            else
                            {
                                // Only enabled rate meters get a sensor; any other meter is
                                // written to debug output.
                                if (IsMeterRate(meter) && IsMeterEnabled(log, meter))
                                {
                                    if (element != null)
                                    {
                                        if (element.VRColumn != null)
                                        {
                                            Debug.WriteLine(element.Representation.DomainID);
                                            bool ok = true;
                                            string vrType = "";
                                            string sensorCode = "Sensor";
                                            // Seed rate elements get the type SeedRate; any other
                                            // element uses its domain ID as the type.
                                            if (element.Representation.DomainID.StartsWith("vrSeedRate", StringComparison.OrdinalIgnoreCase))
                                            {
                                                vrType = "SeedRate";
                                                sensorCode = "Sensor";
                                            }
                                            else
                                            {
                                                vrType = element.Representation.DomainID;
                                                sensorCode = "Sensor";
                                            }
                                            // add section and column specific stuff to the container...
                                            IfoComponent compParent = null;
                                            IfoContainer componentContainerParent = null;

                                            if (ok)
                                            {
                                                // GetSubParts decides whether the sensor hangs from
                                                // the operation's own component and container or
                                                // from a new per-meter child.
                                                GetSubParts(loader, inUOM, log, comp, container, meterCount, meter, ref compParent, ref componentContainerParent);

                                                ImpsUOMValue uom = GetElementUOM(element);
                                                Debug.WriteLine(uom.Name);
                                                // The sensor is named "Sensor" plus the meter ID.
                                                // When AddSensor returns null, an existing sensor
                                                // with that name is looked up in the summary
                                                // instead.
                                                IfoSensor sensor = loader.AddSensor(compParent, sensorCode + meter.ID,
                                                    sensorCode + meter.ID, "", vrType, uom,
                                                    false, true, null, componentContainerParent);
                                                if (sensor == null)
                                                {
                                                    foreach (IfoSensor s in loader.Summary.Sensors)
                                                    {
                                                        if (s.Name == sensorCode + meter.ID)
                                                        {
                                                            sensor = s;
                                                            break;
                                                        }
                                                    }
                                                }

                                                if (sensor != null)
                                                {
                                                    // seeding should have one section with multiple meters...

                                                    if (meter.Sections.Count == 1)
                                                    {
                                                        // A single-section meter ties its sensor to that
                                                        // section, so ReadAsApplied drives engagement from
                                                        // it. A meter with several sections gets a null
                                                        // section here and one slave sensor per section from
                                                        // AddSectionComponents.
                                                        sensor.XREF = new SectionMeter(meter.Sections[0], element);
                                                        // keep the reference to the meter
                                                    }
                                                    else
                                                    {
                                                        //keep the reference to the meter and section
                                                        sensor.XREF = new SectionMeter(null, element);
                                                        // need to add a component for this sensor

                                                        AddSectionComponents(loader, inUOM, meter, element, compParent, componentContainerParent, sensor, log);
                                                    }
                                                }
                                                else Debug.WriteLine(idx + meter.ID);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Meters that are not rate meters, or that are disabled, are
                                    // only logged with the operation index and meter ID.
                                    Debug.WriteLine(idx + meter.ID);
                                }
                            }
                        }
                        // Down-force sensors are attached to this operation's component.
                        if (downForceMeters.Count > 0) ProcessDownForceMeters(downForceMeters, loader, comp);
                    }
                }
                return baseMachine;
            }
            catch(Exception  e)
            {
                Debug.WriteLine(e.Message + "\n" +e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Creates one child component and one slave sensor for each of the meter's sections. When
        /// the operation has a product info use, only sections whose ID is listed there are used.
        /// Each offset is converted to offUOM and made relative to the parent's center, so a
        /// section at 90 under a parent centered at 60 sits at 30.
        /// </summary>
        private void AddSectionComponents(IfoSummaryLoader loader, ImpsUOM offUOM, IMeter meter,
            IEquipmentElement element, IfoComponent subComponent, IfoContainer subContainer, IfoSensor sensor, ILogOperation logOperation)
        {
            string vrType = "";
            string sensorCode = "Sensor";
            if (element.Representation.DomainID.StartsWith("vrSeedRate", StringComparison.OrdinalIgnoreCase))
            {
                vrType = "SeedRate";
                sensorCode = "Sensor";
            }
            else if (element.Representation.DomainID.StartsWith("vrDownForce", StringComparison.OrdinalIgnoreCase))
            {
                // For down-force elements the codes start with DF_Margin, which ReadAsApplied
                // scales, and the slave sensors get no container.
                vrType = "DF_Margin";
                sensorCode = vrType;
                subContainer = null;
            }
            else
            {
                vrType = element.Representation.DomainID;
                sensorCode = "Sensor";
            }

            foreach (ISection s in meter.Sections)
            {
                if (logOperation.ProductInfoUse != null)
                {
                    foreach (ISection s1 in logOperation.ProductInfoUse.Sections)
                    {
                        if (s.ID == s1.ID)
                        {
                            double latOff = _UOMFactory.Convert(s.LateralOffset.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(s.LateralOffset.SourceUnitOfMeasure.DomainID), offUOM);
                            double width = _UOMFactory.Convert(s.Width.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(s.Width.SourceUnitOfMeasure.DomainID), offUOM);
                            latOff = latOff - subComponent.Offset.CenterLateralOffset.Value;
                            // The component code is sensorCode plus the section ID, which is the
                            // code ProcessDownForceMeters later searches for, and the slave sensor
                            // is named sensorCode, meter ID, a colon and the section ID.
                            IfoComponent comp = loader.AddComponent(subComponent, sensorCode + s.ID.ToString(),
                                sensorCode + s.ID.ToString(), "", offUOM, latOff, width, 0, 0, FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);
                            if (comp != null)
                            {
                                IfoSensor sectionSensor = loader.AddSlaveSensor(comp, sensorCode + meter.ID+":"+ s.ID.ToString(),
                                sensorCode + meter.ID + ":" + s.ID.ToString(), "", sensor, subContainer);
                                sectionSensor.XREF = new SectionMeter(s, element);
                            }
                        }
                    }
                }
                else
                {
                    double latOff = _UOMFactory.Convert(s.LateralOffset.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(s.LateralOffset.SourceUnitOfMeasure.DomainID), offUOM);
                    double width = _UOMFactory.Convert(s.Width.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(s.Width.SourceUnitOfMeasure.DomainID), offUOM);
                    latOff = latOff - subComponent.Offset.CenterLateralOffset.Value;
                    IfoComponent comp = loader.AddComponent(subComponent, sensorCode + s.ID.ToString(),
                        sensorCode + s.ID.ToString(), "", offUOM, latOff, width, 0, 0, FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);
                    if (comp != null)
                    {
                        IfoSensor sectionSensor = loader.AddSlaveSensor(comp, sensorCode + meter.ID + ":" + s.ID.ToString(),
                            sensorCode + meter.ID + ":" + s.ID.ToString(), "", sensor, subContainer);
                        sectionSensor.XREF = new SectionMeter(s, element);
                    }
                }
            }
        }

        /// <summary>
        /// With more than one rate meter, each meter gets a child component spanning its own
        /// sections, offset from the operation component's center, plus a child container whose
        /// XREF is the operation. With one meter or none, the operation's own component and
        /// container are returned unchanged.
        /// </summary>
        private void GetSubParts(IfoSummaryLoader loader, ImpsUOM offUOM, ILogOperation logOperation, 
            IfoComponent component, IfoContainer container, int meterCount, IMeter meter, ref IfoComponent subComponent, ref IfoContainer subContainer)
        {
            if (meterCount > 1)
            {
                double w, latOff, inlOff;

                GetMeterPosition(meter, out w, out latOff, out inlOff);
                latOff = latOff - component.Offset.CenterLateralOffset.Value;

                subComponent = loader.AddComponent(component, logOperation.OperationClass.ToString()+":"+ logOperation.ID.ToString()+":"+meter.ID.ToString(),
                    logOperation.OperationClass.ToString().Substring(3), "", offUOM, latOff, w, inlOff, 0, FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);
                subContainer = loader.AddContainer(container, "Container:" + logOperation.ID.ToString() + ":" + meter.ID.ToString(), "Container:" + logOperation.ID.ToString() + ":" + meter.ID.ToString(), "", _UOMFactory.GetUOMValue2(MPS_UOM_Units.uomNone));
                subContainer.XREF = logOperation;
            }
            else
            {
                subComponent = component;
                subContainer = container;
            }
        }

        /// <summary>
        /// Adds a DF_Margin parent sensor for each down-force meter on the operation component,
        /// without a container. When there is more than one such meter, slave sensors are also
        /// placed on the seed section components. Any exception ends the processing of the
        /// remaining meters and is only logged.
        /// </summary>
        private void ProcessDownForceMeters(List<IMeter> dfMeters, IfoSummaryLoader loader, IfoComponent seedingComponent)
        {
            try
            {
                foreach (IMeter m in dfMeters)
                {
                    string vrType = "DF_Margin";
                    string sensorCode = vrType;

                    IEquipmentElement element = GetBestMeterElement(m);
                    ImpsUOMValue uom = GetElementUOM(element);
                    // if we have multiple meters we will want to make these slave sensors
                    IfoSensor parentSensor = loader.AddSensor(seedingComponent, sensorCode + m.ID,
                        sensorCode + m.ID, "", vrType, uom,
                        false, true, null, null);
                    if (parentSensor == null)
                    {
                        foreach (IfoSensor s in loader.Summary.Sensors)
                        {
                            if (s.Name == sensorCode + m.ID)
                            {
                                parentSensor = s;
                                break;
                            }
                        }
                    }

                    // A null section means ReadAsApplied sets a value for the parent sensor but
                    // does not change its engaged state.
                    parentSensor.XREF = new SectionMeter(null, element);
                    // A single down-force meter gets only the parent sensor. With several, each of
                    // the meter's sections that a seed rate meter also refers to gets a slave
                    // sensor.
                    if (dfMeters.Count > 1)
                    {
                        foreach (ISection sect in m.Sections)
                        {
                            foreach (IMeter seedMeter in sect.ReferringMeters)
                            {
                                if (IsMeterRate(seedMeter))
                                {
                                    IEquipmentElement seedElement = GetBestMeterElement(seedMeter);
                                    if (seedElement != null)
                                    {
                                        if (seedElement.VRColumn != null)
                                        {
                                            if (seedElement.Representation.DomainID.StartsWith("vrSeedRate", StringComparison.OrdinalIgnoreCase))
                                            {
                                                foreach (IfoComponent cmp in loader.Summary.Components)
                                                {
                                                    // The first component anywhere in the summary whose
                                                    // code is "Sensor" plus the section ID is used,
                                                    // after which the search stops.
                                                    if (cmp.Code.Equals("Sensor"+sect.ID.ToString()))
                                                    {
                                                        // we should have the right one
                                                        // need to adjust offset values here...
                                                        IfoSensor actualSensor = null;
                                                        try
                                                        {
                                                            // When AddSlaveSensor throws, an existing sensor
                                                            // with the same name is looked up instead, and its
                                                            // XREF is replaced only if one is found.
                                                            actualSensor = loader.AddSlaveSensor( cmp, sensorCode + m.ID+":"+sect.ID.ToString(),sensorCode + m.ID + ":" + sect.ID.ToString(), "", parentSensor, null);
                                                        }
                                                        catch
                                                        {
                                                            // almost certainly the component that is off the component
                                                            // we may need to find the right component and use our logic
                                                            if(actualSensor==null)
                                                            foreach (IfoSensor s in loader.Summary.Sensors)
                                                            {
                                                                string name = s.Name;

                                                                if(name== sensorCode + m.ID+":"+sect.ID.ToString())
                                                                {
                                                                    actualSensor = s;
                                                                    break;
                                                                }
                                                            }

                                                        }
                                                        // this is a little bit tricky because this geometry might
                                                        // exist on a component without this particular sensor
                                                        // or might already have a more dynamic sensor, which we wouldn't want to
                                                        // override
                                                        if (actualSensor != null)
                                                        actualSensor.XREF = new SectionMeter(sect, element);
                                                        break;
                                                    }

                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }

                }

            }
            catch(Exception  e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Builds the base machine with the default name "Unknown Machine".
        /// </summary>
        private IfoMachine GetBaseMachine(IfoSummaryLoader loader, ImpsUOM offUOM, double minLatOff, double maxLatOff, double inlineOff)
        {
            return GetBaseMachine(loader, offUOM, minLatOff, maxLatOff, inlineOff, "Unknown Machine");
        }

        /// <summary>
        /// Each call adds a new machine under a fresh GUID key, so every block gets its own
        /// machine. Its width is the difference of the limits: -120 and 120 give 240.
        /// </summary>
        private IfoMachine GetBaseMachine(IfoSummaryLoader loader, ImpsUOM offUOM, double minLatOff, double maxLatOff, double inlineOff,string machineName)
        {
            // create the new machine
            IfoMachine mach = loader.AddMachine(System.Guid.NewGuid().ToString(), machineName, machineName, true,
                                _UOMFactory.GetUOMValue(MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone), offUOM,
                                0, 0, inlineOff, 0);

            // set the lateral offsets/widths
            mach.MaxWidth.LoadValue(maxLatOff - minLatOff, offUOM.Unit, MPS_UOM_Units.uomNone);
            // The offset is set up with the inline offset and the full width, in the same unit as
            // the lateral limits.
            mach.Offset.Initialize(offUOM.Unit, 0, inlineOff, 0, maxLatOff - minLatOff);
            return mach;
        }

        /// <summary>
        /// Widens the caller's min and max lateral limits to the outer edges of the sections in
        /// every equipment configuration, converted to offUOM. The inline offset comes from the
        /// last configuration that has an active navigation reference, halved and negated, so 100
        /// becomes -50.
        /// </summary>
        private void GetMachineLimits(ILogBlock logBlock, ImpsUOM offUOM, ref double minLatOff, ref double maxLatOff, ref double inlineOff)
        {
            foreach (IEquipmentConfiguration ec in logBlock.ConfigBlock.EquipmentConfigurations)
            {
                Debug.WriteLine("EquipmentConfiguration");
                // control point must be the zero point
                if (ec.ActiveNavigationReference != null)
                {
                    inlineOff = _UOMFactory.DeereUOMToTorraNorUOMValue(ec.ActiveNavigationReference.InlineOffset.SourceUnitOfMeasure.DomainID, ec.ActiveNavigationReference.InlineOffset.SourceValue).Convert(offUOM.Unit,1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    inlineOff = -inlineOff / 2;
                }
                double x, w, cur;
                foreach (ISection s in ec.Sections)
                {
                    x = _UOMFactory.DeereUOMToTorraNorUOMValue(s.LateralOffset.SourceUnitOfMeasure.DomainID, s.LateralOffset.SourceValue).Convert(offUOM.Unit,1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    w = _UOMFactory.DeereUOMToTorraNorUOMValue(s.Width.SourceUnitOfMeasure.DomainID, s.Width.SourceValue).Convert(offUOM.Unit,1, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    cur = x - (w / 2);
                    if (cur < minLatOff) minLatOff = cur;
                    cur = x + (w / 2);
                    if (cur > maxLatOff) maxLatOff = cur;
                    Debug.WriteLine(string.Format("{0:F2} {1:F2} -- {2:F2} {3:F2}", x, w, minLatOff, maxLatOff));
                }
            }
        }

        /// <summary>
        /// Counts the operations whose class is dtiSeeding; the inner loops only write section IDs
        /// and referring meter counts to debug output.
        /// </summary>
        private static int GetSeedingOperationCount(ILogTaskRegion taskRegion)
        {
            int seedingOperations = 0;
            foreach (ILogOperation log in taskRegion.LogOperations)
            {
                if (log.OperationClass.ToString() == "dtiSeeding")
                {
                    foreach (IMeter seedMeter in log.Meters)
                    {
                        foreach (ISection s in seedMeter.Sections)
                        {
                            Debug.WriteLine(s.ID + ", " + s.ReferringMeters.Count);
                        }
                    }
                    seedingOperations++;
                }
            }
            return seedingOperations;
        }

        /// <summary>
        /// Only chemicals and fertilizers become products; any other input type, or an exception,
        /// gives null.
        /// </summary>
        private IfoProduct AddProduct(IfoSummaryLoader3 loader, IProduct cropInput, ImpsUOMValue sensorValue)
        {
            try
            {
                if (cropInput is IChemical)
                {
                    return AddChemical(loader, cropInput, sensorValue);
                }
                else if (cropInput is IFertilizer)
                {
                    return AddFertilizer(loader, cropInput, sensorValue);
                }
                else return null;
            }
            catch(Exception  e)
            {
                Debug.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// The product type comes from a case-insensitive match of the chemical type name and stays
        /// Spray when no name matches. The type and units are only used when the product is not yet
        /// in the summary under its ID.
        /// </summary>
        private IfoProduct AddChemical(IfoSummaryLoader3 loader, IProduct cropInput, ImpsUOMValue sensorValue)
        {
            FODM_ProductTypes type = FODM_ProductTypes.mpsProductType_Spray; //- default = herbicide
            IChemical cropChem = cropInput as IChemical;
            if (cropChem.ChemicalType.Name.Equals("Additive", StringComparison.OrdinalIgnoreCase)) type = FODM_ProductTypes.mpsProductType_Additive;
            if (cropChem.ChemicalType.Name.Equals("Carrier", StringComparison.OrdinalIgnoreCase)) type = FODM_ProductTypes.mpsProductType_Carrier;
            if (cropChem.ChemicalType.Name.Equals("Fungicide", StringComparison.OrdinalIgnoreCase)) type = FODM_ProductTypes.mpsProductType_Fungicide;
            if (cropChem.ChemicalType.Name.Equals("Growth Regulator", StringComparison.OrdinalIgnoreCase)) type = FODM_ProductTypes.mpsProductType_GrowthRegulator;
            if (cropChem.ChemicalType.Name.Equals("Herbicide", StringComparison.OrdinalIgnoreCase)) type = FODM_ProductTypes.mpsProductType_Spray;
            if (cropChem.ChemicalType.Name.Equals("Insecticide", StringComparison.OrdinalIgnoreCase)) type = FODM_ProductTypes.mpsProductType_Insecticide;
            if (cropChem.ChemicalType.Name.Equals("Nitrogen Stabilizer", StringComparison.OrdinalIgnoreCase)) type = FODM_ProductTypes.mpsProductType_Additive;

            IfoProduct foProd = loader.Summary.Products[cropInput.ID.ToString()];
            if (foProd == null)
            {
                IChemical chem = (IChemical)cropInput;
                foProd = loader.AddProductEx(chem.ID.ToString(),
                                            chem.Name,
                                            "",
                                            _UOMFactory.GetUOM2(GetUnits(chem.MaterialClassification,sensorValue)),
                                            type,
                                            GetForm(chem.MaterialClassification),
                                            null);
                // The GUID is set to the new product's key; products that already exist are
                // returned unchanged.
                foProd.GUID = foProd.Key;
            }
            return foProd;
        }

        private IfoProduct AddFertilizer(IfoSummaryLoader3 loader, IProduct cropInput, ImpsUOMValue sensorValue)
        {
            // Returns the summary's product with this ID if there is one; otherwise a new
            // fertilizer is created with units from GetUnits and a form from its material class.
            IfoProduct foProd = loader.Summary.Products[cropInput.ID.ToString()];
            if (foProd == null)
            {
                IFertilizer fert = (IFertilizer)cropInput;
                foProd = loader.AddProductEx(fert.ID.ToString(),
                                            fert.Name,
                                            "",
                                            _UOMFactory.GetUOM2(GetUnits(fert.MaterialClassification, sensorValue)), FODM_ProductTypes.mpsProductType_Fertilizer,
                                            GetForm(fert.MaterialClassification),
                                            null);
                foProd.GUID = foProd.Key;
            }
            return foProd;
        }

        /// <summary>
        /// When a sensor value is given, its numerator unit is used. Otherwise, liquid maps to
        /// pints per acre, dry and liquid-by-weight map to pounds per acre, and anything else maps
        /// to no unit.
        /// </summary>
        private MPS_UOM_Units GetUnits(MaterialClassification materialClass, ImpsUOMValue sensorValue)
        {
            if (sensorValue == null)
            {
                switch (materialClass)
                {
                    case MaterialClassification.Liquid:
                        return MPS_UOM_Units.uomPintPerAcre;
                    case MaterialClassification.Dry:
                        return MPS_UOM_Units.uomPoundPerAcre;
                    case MaterialClassification.LiqWeight:
                        return MPS_UOM_Units.uomPoundPerAcre;
                    default:
                        return MPS_UOM_Units.uomNone;
                }
            }
            return sensorValue.Numerator;
        }

        /// <summary>
        /// Only liquid and dry have a form of their own; liquid-by-weight and every other class map
        /// to Unknown.
        /// </summary>
        private FODM_ProductForms GetForm(MaterialClassification materialClass)
        {
            switch (materialClass)
            {
                case MaterialClassification.Liquid:
                    return FODM_ProductForms.FODM_ProductForm_Liquid;
                case MaterialClassification.Dry:
                    return FODM_ProductForms.FODM_ProductForm_Dry;
                default:
                    return FODM_ProductForms.FODM_ProductForm_Unknown;
            }
        }

        /// <summary>
        /// The mix is keyed by a fresh GUID, so each call adds a new mix product. It gets a carrier
        /// element built from the mix solution rate, followed by one element per component.
        /// </summary>
        private IfoProduct AddProductMix(IfoSummaryLoader3 loader, IProductMixUse productMixUse, ImpsUOMValue sensorValue)
        {
            IfoProduct foProd = null;

            string name = "";
            name = System.Guid.NewGuid().ToString();
            foProd = loader.Summary.Products[name];

            if (foProd == null)
            {
                foProd = loader.AddProductEx(name,
                    name.Length == 0 ? "Product Mix" : name,
                    "", _UOMFactory.GetUOM2(MPS_UOM_Units.uomPoundPerAcre),
                   FODM_ProductTypes.mpsProductType_Mix, FODM_ProductForms.FODM_ProductForm_Dry, SolutionRateToQuantity(productMixUse.SolutionRate));
                foProd.GUID = foProd.Key;
                ImpsUOMValue val = SolutionRateToQuantity(productMixUse.SolutionRate);
                IfoProduct foCarrier = AddProduct(loader, productMixUse.MixCarrier.Product, val);
                IfoMixElement foCarrierElem = foProd.MixElements.Create(foCarrier, val);
                foProd.MixElements.Carrier = foCarrierElem;
                foreach (IProductMixComponent component in productMixUse.Components)
                {
                    Debug.WriteLine("MixElement: " + component.Product.Name + " in "
                        + component.SolutionRate.TargetValue.ToString("N2") + " " + component.SolutionRate.TargetUnitLabel);
                    val = SolutionRateToQuantity(component.SolutionRate);
                    IfoProduct foMix = AddProduct(loader, component.Product, val);
                    IfoMixElement foMixElem = foProd.MixElements.Create(foMix, val);
                    // A component with the same product ID as the carrier takes over as the mix's
                    // carrier element.
                    if (productMixUse.MixCarrier.Product.ID == component.Product.ID) foProd.MixElements.Carrier = foMixElem;
                }
            }
            return foProd;
        }

        /// <summary>
        /// Only the numerator of the converted rate unit is kept, so a per-area rate becomes a
        /// plain quantity with the same source number.
        /// </summary>
        private ImpsUOMValue SolutionRateToQuantity(VariableNumber rate)
        {
            MPS_UOM_Units unit = _UOMFactory.DeereUOMToTorraNorUOM(rate.SourceUnitOfMeasure.DomainID).Numerator;
            return _UOMFactory.GetUOMValue3(unit, rate.SourceValue);
        }


        /// <summary>
        /// A crop variety becomes a seed product in kilo seeds per hectare. When the sensor value
        /// is a mass per area, the unit becomes pounds per acre and the form Liquid. An existing
        /// product with the same ID is reused.
        /// </summary>
        private IfoProduct AddVariety(IfoSummaryLoader3 loader, ICropVariety cropInput, ImpsUOMValue sensorValue)
        {
            IfoProduct foProd = loader.Summary.Products[cropInput.ID.ToString()];

            if (foProd == null)
            {
                ICropVariety crop = cropInput;
                FODM_ProductTypes type = FODM_ProductTypes.mpsProductType_Seed;
                FODM_ProductForms form = FODM_ProductForms.FODM_ProductForm_Seed;
                ImpsUOM uom = _UOMFactory.GetUOM2(MPS_UOM_Units.uomKiloSeedPerHectare);
                if (sensorValue != null)
                {
                    if (sensorValue.Domain == MPS_UOM_Domains.uomDomainMassPerArea)
                    {
                        type = FODM_ProductTypes.mpsProductType_Seed;
                        form = FODM_ProductForms.FODM_ProductForm_Liquid;
                        uom = _UOMFactory.GetUOM2(MPS_UOM_Units.uomPoundPerAcre);
                    }
                }
                foProd = loader.AddProductEx(crop.ID.ToString(), crop.Name, "",
                                              uom, type,form, null);

                foProd.GUID = foProd.Key;
            }
            return foProd;
        }
    }
}
