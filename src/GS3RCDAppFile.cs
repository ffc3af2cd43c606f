/*
 * Loads an as-applied field log into a summary loader, working through the log stream that the
 * base class holds. ReadCore imports the stream, totals the shapes of every block for progress,
 * and skips any block that has a harvest operation. For each other block, GetMachine builds a tree
 * of components, containers and sensors from the block's setup and meters. Farm and field domains,
 * the region, the operator and the products are then added, and each spatial shape is replayed as
 * a site with its sensor values and a mappable state. Sensors carry SectionMeter links back to log
 * elements and sections; these are set while the machine is built and read at every shape, and
 * _shapesRead carries the progress count from one block to the next.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using TorraNor.COM.FODM;
using System.Diagnostics;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models;
using TorraNor.COM.UOM;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using System.Collections;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Declares no members and is only named in the class's list of interfaces.
    /// </summary>
    public interface _GS3RCDAppFile
    {
    }

    /// <summary>
    /// Registered for COM under this ProgId and Guid with an AutoDispatch class interface, so COM
    /// clients reach the public members by name at run time. Reading works through the base class's
    /// overrides below, and the properties at the end return base fields or fixed values.
    /// </summary>
    [ProgId("eicFOD.GS3RCDAppFile")]
    [Guid("8DBFE150-CAC4-44b6-B2E8-95C85F34658A")]
    [ClassInterfaceAttribute(ClassInterfaceType.AutoDispatch)]
    public class GS3RCDAppFile : RCDBaseFile,IfoFile, _GS3RCDAppFile
    {
        // Shapes counted for progress so far in this file, over all its blocks.
        private long _shapesRead = 0;

        #region _file Members
        /// <summary>
        /// The constructor is internal, so only this assembly can create instances, and it hands
        /// all stream, parameter and profile setup to the base constructor.
        /// </summary>
        internal GS3RCDAppFile(ILogStream stream, NameValueCollection parameters,string profile) : base(stream, parameters, profile)
        {

        }

        /// <summary>
        /// A file counts as valid only when the base class's major task type is Application.
        /// Harvest operations inside such a file are filtered out block by block in ReadCore, not
        /// here.
        /// </summary>
        protected override bool IsValidCore
        {
            get
            {
                return _majorTaskType == MajorTaskType.Application;
            }
        }

        /// <summary>
        /// Makes three passes over the stream's log blocks: the first only writes operation classes
        /// to the debug output, the second totals the shapes for progress, and the third reads each
        /// block. It returns false when the callback cancels, when a block's read fails, or when
        /// anything throws.
        /// </summary>
        protected override bool ReadCore(IfoSummaryLoader3 loader, IfoCallBack callback,int fileIdx)
        {
            bool ret = true;

            try
            {
                // Import has to run before ProcessSpatialLayers and before LogBlocks is
                // enumerated, because every later loop reads the blocks and their spatial layers
                // from the imported stream.
                _stream.Import();
                EquipmentDynamicsInfo dynamicsInfo = new EquipmentDynamicsInfo(false, false);
                _stream.ProcessSpatialLayers(dynamicsInfo);

                // This pass changes no state; it only writes each operation's class to the debug
                // output.
                foreach (ILogBlock logBlock in _stream.LogBlocks)
                {
                    ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                    foreach (ILogOperation operation in taskRegion.LogOperations)
                    {
                        Debug.WriteLine(operation.OperationClass);
                    }
                }


                // recordCount is the total ShapeCount of every block, including blocks the third
                // pass skips, and it is the denominator of the progress percentage in
                // ReadAsApplied. _shapesRead is reset so that this read's progress starts from
                // zero.
                long recordCount = 0;
                foreach (ILogBlock logBlock in _stream.LogBlocks)
                {
                    ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                    recordCount += taskRegion.SpatialLayer.ShapeCount;
                }
                _shapesRead = 0;


                // A block with at least one "dtiHarvest" operation gets no machine, region or
                // sites. Skipping a block leaves ret unchanged, so it never fails the read. The
                // first block that returns false ends the loop, and no later block is read.
                foreach (ILogBlock logBlock in _stream.LogBlocks)
                {
                    bool hasHarvestLog = false;
                    ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                    foreach (ILogOperation operation in taskRegion.LogOperations)
                    {
                        if (operation.OperationClass.ToString().Equals("dtiHarvest"))
                        {
                            hasHarvestLog = true;
                            break;
                        }
                    }
                    if (!hasHarvestLog)
                    {
                        ret = ReadAsApplied(callback, fileIdx, recordCount, loader, logBlock);
                    }
                    if (!ret)
                    {
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception makes the read fail, as a cancel does.
                Debug.WriteLine(ex.Message);
                ret = false;
            }
            finally
            {
                // Release runs whether the read succeeded, was cancelled or threw, so the imported
                // stream is released on every path out of ReadCore.
                _stream.Release();
            }


            return ret;
        }

        /// <summary>
        /// Handles one log block. It builds the machine and operator, gets the region, and links
        /// user properties, the machine with its products, and the operator to that region. It then
        /// turns every shape of the spatial layer into a site. It returns false if the progress
        /// callback declines to continue or if any step throws.
        /// </summary>
        private bool ReadAsApplied(IfoCallBack callback, int fileIdx, long recordCount, IfoSummaryLoader3 loader, ILogBlock logBlock)
        {
            bool ret = true;

            // These locals are overwritten for each shape. state goes back to mappable at the top
            // of every pass, before the checks choose a different value.
            FODM_MappableStates state = FODM_MappableStates.mpsMappable;
            bool isSwathEngaged = true;
            double elapsedSeconds = 0;
            double longitude = 0;
            double latitude = 0;
            short heading = 0;
            // shapeCount starts from the count left by earlier blocks of this file. It is stored
            // back into _shapesRead only when the loop finishes without an exception.
            long shapeCount = _shapesRead;


            // These four values are created once per block and reloaded with LoadValue at every
            // shape, so every AddFCDSite call receives the same objects with new contents.
            ImpsUOMValue uomElapsedTime = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
            ImpsUOMValue uomDistance = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue uomWidth = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);
            ImpsUOMValue uomElevation = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomFoot, MPS_UOM_Units.uomNone);
            IfoDomain foFarm = null;
            IfoDomain foField = null;

            // Each site's elapsed seconds are measured from this epoch value. A shape time exactly
            // one day after it gives 86400.
            DateTime epoch = new DateTime(1970, 1, 1);
            try
            {
                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                // GetMachine has to run before AddMachineToRegion and before the shape loop. Both
                // read what it builds: machine.MaxWidth, the containers and the SectionMeter links
                // on sensors. GetOperator returns null when the region has no operator or when it
                // fails.
                IfoMachine machine = GetMachine(loader, logBlock);
                IfoOperator regionOperator = GetOperator(loader, logBlock);

                // Returns the region loader keyed by the task region's ID. It also registers the
                // farm and field domains and updates the device properties.
                IfoRegionLoader regionLoader = GetLoadedRegion(loader, logBlock, ref foFarm, ref foField, taskRegion);
                // Each of the three link calls adds its use only when the region has none yet, so
                // reaching the same region again does not add duplicates. AddMachineToRegion also
                // attaches products to the region's containers.
                AddUserPropertiesToRegion(taskRegion, regionLoader);
                AddMachineToRegion(loader, machine, regionLoader);
                AddOperatorToRegion(loader, regionOperator, regionLoader);

                // LogInterval is divided by 1000, so 1000 gives 1.0 seconds. The same sample time
                // applies to every shape of the block, and an interval of 0 makes every site idle.
                double sample_time = taskRegion.LogInterval.SourceValue / 1000.0;
                // The source units for distance and elevation are read once per block. Each
                // shape's raw values are then loaded in these units.
                MPS_UOM_Units distanceUOM = _UOMFactory.DeereUOMToTorraNor(taskRegion.SpatialLayer.DeltaDistance.SourceUnitOfMeasure.DomainID);
                MPS_UOM_Units elevUOM = _UOMFactory.DeereUOMToTorraNor(taskRegion.SpatialLayer.Elevation.SourceUnitOfMeasure.DomainID);
                // The cursor is reset so the loop starts at the first shape. The loop stops after
                // the last shape, or as soon as the callback's answer makes ret false.
                taskRegion.SpatialLayer.ResetShapeCursor();
                while (taskRegion.SpatialLayer.MoveToNextShape() && ret)
                {
                    if (callback != null)
                    {
                        // Progress is reported on the first shape and then every 100 shapes;
                        // shapeCount goes on from the file's earlier blocks, and is incremented
                        // only when a callback is present.
                        if ((shapeCount++ % 100) == 0)
                        {
                            // The division is integer arithmetic on longs before widening to
                            // double, so for example shapeCount = 250 of recordCount = 1000 gives
                            // 25, not 25.0 increments; a recordCount of zero would throw
                            // DivideByZeroException, but the loop only runs when at least one
                            // shape exists.
                            double progress = fileIdx + (shapeCount * 100 / recordCount);
                            Debug.WriteLine("Progress: " + progress);
                            ret = callback.Progress(progress);
                        }
                    }
                    // Every shape starts as mappable and may then be downgraded by the checks
                    // below.
                    state = FODM_MappableStates.mpsMappable;
                    double totalWidth = 0;
                    int onCount = 0;
                    int total = 0;
                    // Every sensor use in the region must carry a SectionMeter XREF, because it is
                    // cast without a check. GetMachine, AddSectionComponents and
                    // ProcessDownForceMeters set these links. The element's spatial value at the
                    // current shape is copied into the sensor use.
                    foreach (IfoSensorUse3 sensorUse in regionLoader.Region.SensorUses)
                    {
                        total++;
                        IEquipmentElement element = ((SectionMeter)sensorUse.Sensor.XREF).Element;
                        ISpatialValueRepresentationNumber outValue = (ISpatialValueRepresentationNumber)element.VRSpatialColumn.Value;

                        // Values from sensors whose name starts with "DF_Margin" are multiplied by
                        // 0.2248, so a raw 1000 is stored as 224.8. All other sensors store the
                        // raw source value unchanged.
                        if (sensorUse.Sensor.Name.StartsWith("DF_Margin"))
                            sensorUse.Value.Value = (double)outValue.Value.SourceValue * 0.2248;
                        else
                            sensorUse.Value.Value = (double)outValue.Value.SourceValue;
                        // A SectionMeter built with a null section stands for a whole meter and
                        // leaves engagement unchanged. A section-bound sensor sets its component
                        // use as engaged exactly when the section's RecordingState is On at this
                        // shape.
                        ISection sect = ((SectionMeter)sensorUse.Sensor.XREF).Section;
                        if (sect != null)
                        {
                            if (sect.RecordingState == RecordingState.On)
                            {
                                regionLoader.SetComponentUseEngaged(sensorUse.ComponentUse.Key, true);
                                onCount++;
                            }
                            else
                            {
                                regionLoader.SetComponentUseEngaged(sensorUse.ComponentUse.Key, false);
                            }
                        }
                    }
                    // The spatial layer's Time is the time of the current shape, and its offset
                    // from the epoch in seconds becomes the site's time.
                    elapsedSeconds = taskRegion.SpatialLayer.Time.Subtract(epoch).TotalSeconds;
                    IPointShape shape = (IPointShape)taskRegion.SpatialLayer.CurrentShape;
                    // X is used as longitude and Y as latitude, both taken as target values.
                    longitude = shape.X.TargetValue;
                    latitude = shape.Y.TargetValue;
                    // The cast to short drops the fraction, so a heading of 271.8 becomes 271.
                    heading = (short)((ISpatialValueUomNumber)taskRegion.SpatialLayer.Heading).Number.TargetValue;

                    // The site width is always the machine's full MaxWidth from GetBaseMachine,
                    // whatever number of sections are recording.
                    totalWidth = machine.MaxWidth.Value;

                    // The elapsed time is the block's fixed sample interval, while distance and
                    // elevation are this shape's values in the units read before the loop.
                    uomElapsedTime.LoadValue(sample_time, MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                    uomDistance.LoadValue(taskRegion.SpatialLayer.DeltaDistance.Value.SourceValue, distanceUOM, MPS_UOM_Units.uomNone);
                    uomElevation.LoadValue(taskRegion.SpatialLayer.Elevation.Value.SourceValue, elevUOM, MPS_UOM_Units.uomNone);
                    uomWidth.LoadValue(totalWidth, MPS_UOM_Units.uomInch, MPS_UOM_Units.uomNone);

                    // isSwathEngaged is always true here, so the not-mappable branch is never
                    // taken and every site starts as mappable.
                    if (!isSwathEngaged)
                    {
                        state = FODM_MappableStates.mpsNotMappable;
                    }
                    else if (uomElapsedTime.Value == 0)
                    {
                        // A zero sample interval makes the site idle before the distance check,
                        // and it also keeps the speed ratio below from dividing by zero.
                        state = FODM_MappableStates.mpsIdle;
                    }
                    else if ((uomDistance.Value < 12) || (uomWidth.Value < 12))
                    {
                        // A site is idle when either its distance or its width is below 12. For
                        // example, a distance of 8 with a width of 480 is idle.
                        state = FODM_MappableStates.mpsIdle;
                    }
                    else if ((uomDistance.Value / uomElapsedTime.Value) > 600)
                    {
                        // The checks are ordered, and the first match wins. A distance of 700 over
                        // 1.0 second gives a ratio of 700, which is above 600, so the site is out
                        // of bounds. A distance of 500 over the same time stays mappable.
                        state = FODM_MappableStates.mpsOutOfBounds;
                    }
                    // Each shape becomes one site, with the shared unit values as they were just
                    // loaded, and Update is called after every site.
                    regionLoader.AddFCDSite(longitude, latitude, elapsedSeconds, state, isSwathEngaged,
                        heading,
                        uomElapsedTime, uomDistance, uomWidth, uomElevation);
                    regionLoader.Update();

                }
                // Storing the count lets the next block's progress continue from where this block
                // stopped.
                _shapesRead = shapeCount;
                // The region's extent time is reset once all of this block's sites have been
                // added. GetLoadedRegion gave it the task region's timestamp through AddTime.
                regionLoader.Region.Extent.ResetTime();

            }
            catch (Exception ex)
            {
                // Any failure ends this block's points and makes ret false, so ReadCore reads no
                // further block and the read fails.
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                ret = false;
            }
            finally
            {
                Debug.WriteLine("Done with region");
            }
            return ret;
        }

        /// <summary>
        /// Registers the setup's farms and fields as domains and copies device properties from this
        /// file's Properties. It then gets a logging region for the task region and gives it the
        /// region's comment and timestamp. The region is attached to the domain of the setup's
        /// first field, or to no field when the setup has none.
        /// </summary>
        private IfoRegionLoader GetLoadedRegion(IfoSummaryLoader3 loader, ILogBlock logBlock, ref IfoDomain foFarm, ref IfoDomain foField, ILogTaskRegion taskRegion)
        {

            // foField is cleared first, so a setup whose Fields is null gives a region with no
            // field.
            foField = null;
            ISetup setup = logBlock.ConfigBlock.Setup;
            if (setup.Fields != null)
            {
                // Farms are added only when Fields is not null. foFarm ends up holding the last
                // farm added.
                foreach (IFarm farm in setup.Farms)
                {

                    foFarm = loader.AddDomain(farm.ID.ToString(), farm.Name, FODM_DomainTypes.FODM_DomainType_Farm, "", "");
                }
                foreach (IField field in setup.Fields)
                {
                    // Each field's domain names its farm's ID as parent. Every field that is added
                    // gets a boundary WKT read from this file's path.
                    foField = loader.AddDomain(field.ID.ToString(), field.Name, FODM_DomainTypes.FODM_DomainType_Field, field.Farm.ID.ToString(), "");
                    if (foField != null)
                    {
                        foField.BoundaryWKT = eicMachineReader.ReadBoundary(field.ID, _fullPath,JohnDeere.EIC.ModelsImpl.Factories.GS2ModelFactory.Create(_folder, new Guid()));
                    }
                }
                // foField is replaced by the summary's domain for the first field, looked up by
                // the field ID's string. This happens whichever field the loop added last.
                if (setup.Fields.Count > 0)
                {
                    IField iField = setup.Fields[0];
                    foField = loader.Summary.Domains[iField.ID.ToString()];
                }
            }
            // These three values come from this file's own Properties collection and not from the
            // log setup.
            loader.UpdateDeviceProperty("Grower", Properties["Grower"].Value);
            loader.UpdateDeviceProperty("Farm", Properties["Farm"].Value);
            loader.UpdateDeviceProperty("Field", Properties["Field"].Value);
            // Every operation with a crop overwrites Commodity, so the last such operation's crop
            // name is the one kept.
            foreach (ILogOperation op in taskRegion.LogOperations)
            {
                if (op.Crop != null)
                {
                    loader.UpdateDeviceProperty("Commodity", op.Crop.Name);
                }
            }
            // The Task property is used when present and also names the region in
            // GetLoadedRegion's GetRegion call. Otherwise "Unknown Task" is used for both.
            String task = "Unknown Task";
            if (Properties["Task"] != null)
                task = Properties["Task"].Value;
            loader.UpdateDeviceProperty("Task", task);
            // The region key is the task region's ID string, and the region type is logging.
            IfoRegionLoader regionLoader = loader.GetRegion(taskRegion.ID.ToString(), (int)FODM_RegionTypes.FODM_RTYPE_LOGGING, foField, task);
            Debug.WriteLine(regionLoader.Region.Key + "    " + loader.Summary.Regions.Count);
            regionLoader.Region.Notes = taskRegion.Comment;
            regionLoader.Region.Extent.AddTime(taskRegion.UtcTimeStamp);
            return regionLoader;
        }

        /// <summary>
        /// Adds a GrowthStage user property, then one user property for each task measurement whose
        /// meter has an element. Values are turned into text in different ways depending on which
        /// column the element has.
        /// </summary>
        private static void AddUserPropertiesToRegion(ILogTaskRegion taskRegion, IfoRegionLoader regionLoader)
        {
            regionLoader.Region.UserProperties.Create("GrowthStage", "Growth Stage", taskRegion.GrowthStage);
            foreach (ITaskMeasurement taskMeasurement in taskRegion.TaskMeasurements)
            {
                // The element is chosen in the same order as GetBestMeterElement: measured, then
                // metered, then target. A measurement with none of these adds no property.
                IMeter meter = taskMeasurement.Meter;
                IEquipmentElement element = meter.MeasuredElement;
                if (element == null)
                    element = meter.MeteredElement;
                if (element == null)
                    element = meter.TargetElement;


                if (element != null)
                {
                    // The key drops the first two characters of the DomainID, so "vrAirTemp" would
                    // become "AirTemp". The representation's name is used as the label.
                    string key = element.Representation.DomainID.Substring(2);
                    string label = element.Representation.Name;
                    // "n/a" stays as the value when the element has a VRColumn but its spatial
                    // value is none of the three types tested.
                    string value = "n/a";
                    try
                    {
                        if (element.VRColumn != null)
                        {
                            if (element.VRSpatialColumn.Value is ISpatialValueRepresentationNumber)
                            {
                                ISpatialValueRepresentationNumber vrn = (ISpatialValueRepresentationNumber)element.VRSpatialColumn.Value;
                                value = vrn.Value.ToString();
                            }
                            else if (element.VRSpatialColumn.Value is ISpatialValueUomNumber)
                            {
                                ISpatialValueUomNumber vrn = (ISpatialValueUomNumber)element.VRSpatialColumn.Value;
                                value = vrn.ToString();
                            }
                            else if (element.VRSpatialColumn.Value is ISpatialValueDefinedType)
                            {
                                ISpatialValueDefinedType vrn = (ISpatialValueDefinedType)element.VRSpatialColumn.Value;
                                value = vrn.Value.ToString();
                            }
                        }
                        else
                        {
                            // Without a VRColumn, the defined type's text loses its first three
                            // characters and then a leading "WindDirection". For example,
                            // "dtiWindDirectionNorth" becomes "WindDirectionNorth" and then
                            // "North".
                            if (element.VRSpatialColumn != null)
                            {
                                ISpatialValueDefinedType vrn = (ISpatialValueDefinedType)element.VRSpatialColumn.Value;
                                value = vrn.Value.ToString().Substring(3);
                                if(value.StartsWith("WindDirection"))
                                    value = value.Substring("WindDirection".Length);
                            }
                        }
                        // The property is created only when nothing above threw. A failure is
                        // written to the debug output, and that measurement is skipped while the
                        // loop goes on.
                        regionLoader.Region.UserProperties.Create(key, label, value);
                    }
                    catch (Exception exp)
                    {
                        Debug.WriteLine(exp.Message + "\r" + exp.StackTrace);
                    }
                }
            }


        }

        /// <summary>
        /// Adds the operator only when the region has no operator use yet. Each time, a new
        /// work-charge value in seconds is created and passed with it.
        /// </summary>
        private void AddOperatorToRegion(IfoSummaryLoader3 loader, IfoOperator regionOperator, IfoRegionLoader regionLoader)
        {
            if (regionLoader.Region.OperatorUses.Count == 0)
            {
                ImpsUOMValue workChrg = _UOMFactory.GetUOMValue(MPS_UOM_Units.uomSecond, MPS_UOM_Units.uomNone);
                regionLoader.AddOperatorUse(regionOperator, workChrg);
            }
        }

        /// <summary>
        /// Adds the machine use once per region. It then goes through the region's container uses
        /// and attaches to each one the product named by its log operation: a single product at
        /// share 1.0, or each element of a mix at its share.
        /// </summary>
        private void AddMachineToRegion(IfoSummaryLoader3 loader, IfoMachine machine, IfoRegionLoader regionLoader)
        {
            if (regionLoader.Region.MachineUses.Count == 0)
            {
                regionLoader.AddMachineUse(machine, null, "", true);

                foreach (IfoContainerUse cntUse in regionLoader.Region.ContainerUses)
                {
                    // Only containers with sensor uses are handled. The value of SensorUses[1] is
                    // passed on, and its unit decides the product's application unit in GetUnits
                    // and AddVariety.
                    if (cntUse.SensorUses.Count > 0)
                    {

                        IfoProduct product = null;
                        ImpsUOMValue sensorValue = null;
                        sensorValue = cntUse.SensorUses[1].Value;
                        ILogOperation logOperation = null;
                        // GetMachine leaves the container's XREF null when an operation has more
                        // than one rate meter. The operation is then read from Containers[1], one
                        // of the sub-containers that GetSubParts linked to the operation.
                        if (cntUse.Container.XREF == null)
                            logOperation = (ILogOperation)cntUse.Container.Containers[1].XREF;
                        else
                            logOperation = (ILogOperation)cntUse.Container.XREF;
                        if (logOperation != null)
                        {
                            Debug.WriteLine(logOperation.OperationClass);
                            // These checks run in sequence, so a later match replaces product: a
                            // crop variety wins over a mix, and a mix wins over a plain product. A
                            // crop is registered under the key "crp" followed by its ID.
                            if (logOperation.Product != null)
                                product = AddProduct(loader, logOperation.Product, sensorValue);
                            if (logOperation.ProductMixUse != null)
                                product = AddProductMix(loader, logOperation.ProductMixUse, sensorValue);
                            if (logOperation.CropVariety != null)
                            {
                                product = AddVariety(loader, logOperation.CropVariety, sensorValue);
                                ICrop crop = logOperation.Crop;
                                if (crop != null)
                                    loader.AddCrop("crp" + crop.ID, crop.Name, crop.Name);
                            }
                            if (product != null)
                            {
                                // A plain product gets one product use per product key in the
                                // region. An existing use is reused, and it is linked to this
                                // container at share 1.0.
                                if (product.ProductType != FODM_ProductTypes.mpsProductType_Mix)
                                {
                                    IfoProductUse productUse = regionLoader.Region.ProductUses[product.Key];
                                    if (productUse == null)
                                    {
                                        productUse = regionLoader.AddProductUse(product);
                                    }
                                    if (productUse != null)
                                    {
                                        IfoContainerProductUse containerProductUse = regionLoader.LinkProductToContainer(productUse, cntUse, 1.0);
                                    }
                                }
                                else
                                {
                                    // For a mix, the container's capacity is loaded with zero in
                                    // the numerator unit of the mix quantity. Each mix element is
                                    // then linked with its own share.
                                    cntUse.Container.Capacity.LoadValue(0, product.MixElements.MixQuantity.Numerator, MPS_UOM_Units.uomNone);
                                    foreach (IfoMixElement mixElement in product.MixElements)
                                    {
                                        // Each share is the element's quantity, converted to its
                                        // product's application unit, divided by the mix quantity,
                                        // plus 0.00001. For example, 2 of a mix quantity of 20
                                        // gives 0.1 + 0.00001 = 0.10001.
                                        double share = (mixElement.Quantity.Convert(mixElement.Product.AppUOM.Numerator, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone) / product.MixElements.MixQuantity.Value) + 0.00001;
                                        IfoProductUse productUse = regionLoader.Region.ProductUses[mixElement.Product.Key];
                                        if (productUse == null)
                                        {
                                            productUse = regionLoader.AddProductUse(mixElement.Product);
                                        }
                                        if (productUse != null)
                                        {
                                            IfoContainerProductUse containerProductUse = regionLoader.LinkProductToContainer(productUse, cntUse, share);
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
        /// Tries the measured, metered and target elements in that order and returns the first that
        /// is not null, or null when the meter has none.
        /// </summary>
        private IEquipmentElement GetBestMeterElement(IMeter meter)
        {
            IEquipmentElement elem = meter.MeasuredElement;
            if (elem == null)
                elem = meter.MeteredElement;
            if (elem == null)
                elem = meter.TargetElement;
            return elem;
        }

        /// <summary>
        /// Returns null when the meter has no element. Otherwise it returns the element's unit as
        /// built by GetElementUOM.
        /// </summary>
        private ImpsUOMValue GetBestMeterUOM(IMeter meter)
        {
            IEquipmentElement elem = GetBestMeterElement(meter);
            if (elem != null)
            {
                return GetElementUOM(elem);
            }
            return null;
        }

        /// <summary>
        /// Builds a unit value only for an element that has a VRColumn, and returns null otherwise.
        /// A column unit with DomainID "N" maps to a custom Pound-Force unit. Every other unit goes
        /// through the factory's mapping with a value of zero.
        /// </summary>
        private ImpsUOMValue GetElementUOM(IEquipmentElement element)
        {
            if (element != null && element.VRColumn != null)
            {
                if (element.VRColumn.SourceUnitOfMeasure.DomainID == "N")
                {
                    ImpsUOMValue f = _UOMFactory.BuildCustom(1.0, MPS_UOM_Units.uomPound, "Pound-Force", "Pound-Force", "Pound-Force");
                    return _UOMFactory.GetUOMValue(f.Unit, MPS_UOM_Units.uomNone);
                }
                else
                    return _UOMFactory.DeereUOMToTorraNorUOMValue(element.VRColumn.SourceUnitOfMeasureDomainId, 0);
            }
            return null;
        }

        /// <summary>
        /// A meter counts as a rate when its unit has a denominator: a per-area unit gives true, a
        /// plain unit gives false. A meter without an element or column gives false, and GetMachine
        /// then skips it as a sensor.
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
        /// When the operation's ProductInfoUse lists sections, a meter is enabled only if it shares
        /// at least one section ID with that list. With no ProductInfoUse, or an empty section
        /// list, every meter is enabled.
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
                            if (s1.ID == s2.ID)
                                return true;
                        }
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the lateral span of the sections of every rate meter of the operation, in inches.
        /// Sections at -60 and +60, each 120 wide, give min -120 and max 120, so the width is 240
        /// and the offset 0. With no rate sections, MinValue minus MaxValue overflows to negative
        /// infinity and the offset comes out as 0. GetMachine tests for that infinity.
        /// </summary>
        private void GetComponentPosition(ILogOperation log, out double outWidth, out double outLatOff, out double outInlOff)
        {
            double minLatOff = double.MaxValue;
            double maxLatOff = double.MinValue;
            ImpsUOM inUOM = _UOMFactory.DeereUOMToTorraNorUOM("in");
            foreach (IMeter meter in log.Meters)
            {
                if (IsMeterRate(meter))
                {
                    foreach (ISection section in meter.Sections)
                    {
                        double sectLatOff = _UOMFactory.DeereUOMToTorraNorUOMValue(section.LateralOffset.SourceUnitOfMeasure.DomainID, section.LateralOffset.SourceValue).Convert(inUOM.Unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                        double width = _UOMFactory.DeereUOMToTorraNorUOMValue(section.Width.SourceUnitOfMeasure.DomainID, section.Width.SourceValue).Convert(inUOM.Unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                        double lo = sectLatOff - (width / 2);
                        if (lo < minLatOff)
                            minLatOff = lo;
                        lo = sectLatOff + (width / 2);
                        if (lo > maxLatOff)
                            maxLatOff = lo;
                    }
                        
                }
            }
            // The lateral offset is the middle of the span, and the width is its full extent. The
            // inline offset is always 0.
            outLatOff = (maxLatOff + minLatOff) / 2;
            outWidth = maxLatOff - minLatOff;
            outInlOff = 0;

        }


        /// <summary>
        /// Does the same span calculation as GetComponentPosition, but for one meter. A meter that
        /// is not a rate, or that has no sections, gives an infinite width in the same way.
        /// </summary>
        private void GetMeterPosition(IMeter m, out double outWidth, out double outLatOff, out double outInlOff)
        {
            double minLatOff = double.MaxValue;
            double maxLatOff = double.MinValue;
            ImpsUOM inUOM = _UOMFactory.DeereUOMToTorraNorUOM("in");
            if (IsMeterRate(m))
            {
                foreach (ISection section in m.Sections)
                {
                    double sectLatOff = _UOMFactory.DeereUOMToTorraNorUOMValue(section.LateralOffset.SourceUnitOfMeasure.DomainID, section.LateralOffset.SourceValue).Convert(inUOM.Unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    double width = _UOMFactory.DeereUOMToTorraNorUOMValue(section.Width.SourceUnitOfMeasure.DomainID, section.Width.SourceValue).Convert(inUOM.Unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    double lo = sectLatOff - (width / 2);
                    if (lo < minLatOff)
                        minLatOff = lo;
                    lo = sectLatOff + (width / 2);
                    if (lo > maxLatOff)
                        maxLatOff = lo;
                }
            }
            outLatOff = (maxLatOff + minLatOff) / 2;
            outWidth = maxLatOff - minLatOff;
            outInlOff = 0;


        }


        /// <summary>
        /// Finds or adds the task region's operator by name, makes sure it carries a LicenseID
        /// property, and writes the license number to that property and to the device. It returns
        /// null when the region has no operator or when anything throws.
        /// </summary>
        private IfoOperator GetOperator(IfoSummaryLoader loader, ILogBlock logBlock)
        {
            try
            {
                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                IfoOperator loadedOperator = null;
                IfoProperty loadedProperty = null;
                // Any operator already in the summary with the same name is reused, so two
                // operators who share a name are merged into one.
                foreach (IfoOperator op in loader.Summary.Operators)
                {
                    if (taskRegion.Operator != null)
                    {
                        if (op.Name == taskRegion.Operator.Name)
                        {
                            loadedOperator = op;
                            break;
                        }
                    }
                }

                if (taskRegion.Operator != null)
                {
                    if (loadedOperator == null)
                    {
                        // A new operator gets the summary's LicenseID property, found by Key or
                        // created once, so every operator shares that property definition.
                        loadedOperator = loader.AddOperator(taskRegion.Operator.ID.ToString(), taskRegion.Operator.Name.ToString(), taskRegion.Operator.Name.ToString());
                        foreach (IfoProperty p in loader.Summary.Properties)
                        {
                            if (p.Key == "LicenseID")
                            {
                                loadedProperty = p;
                                break;
                            }
                        }
                        if (loadedProperty == null)
                            loadedProperty = loader.Summary.Properties.Create("LicenseID", "LicenseID", "LicenseID");
                        loadedOperator.Properties.Add(loadedProperty);
                    }
                    // The property is found by Name on the operator and then set through its Key.
                    // The same license number is also written as a device property.
                    foreach (IfoProperty p in loadedOperator.Properties)
                    {
                        if (p.Name == "LicenseID")
                        {
                            loadedProperty = p;
                            break;
                        }
                    }

                    loadedOperator.Properties[loadedProperty.Key].Value = taskRegion.Operator.LicenseNumber;
                    loader.UpdateDeviceProperty("LicenseID", taskRegion.Operator.LicenseNumber);


                }
                return loadedOperator;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                return null;
            }

        }

        /// <summary>
        /// Builds the machine for one block. It takes the machine's extent from the equipment
        /// sections, then adds one component and container for each operation, then one sensor for
        /// each enabled rate meter, with section-level sensors where a meter covers several
        /// sections. Down-force meters come last. Any exception makes it return null.
        /// </summary>
        private IfoMachine GetMachine(IfoSummaryLoader loader, ILogBlock logBlock)
        {
            try
            {
                ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;

                ImpsUOM offUOM = _UOMFactory.DeereUOMToTorraNorUOM("in");
                double minLatOff = 0;
                double maxLatOff = 0;
                double inlineOff = 0;
                // The lateral limits start at 0, so the machine extent always includes the center
                // line.
                GetMachineLimits(logBlock, offUOM, ref minLatOff, ref maxLatOff, ref inlineOff);
                ISetup setup = logBlock.ConfigBlock.Setup;
                string serialNumber = "N/A";
                string machineName = "Unknown Machine";
                if (setup.Machines.Count > 0)
                {
                    // The first setup machine's serial number is used when it is not blank, and
                    // its name otherwise. With no setup machines the serial is "N/A".
                    serialNumber = (setup.Machines[0].SerialNumber.Trim().Length > 0) ? setup.Machines[0].SerialNumber : setup.Machines[0].Name;

                    if(setup.Machines[0].Name.Trim().Length > 0)
                        machineName = setup.Machines[0].Name;
                }
                loader.UpdateDeviceProperty("SerialNumber", serialNumber);
                // A new machine is added on every call, keyed by a fresh GUID, so every block read
                // gets a machine of its own.
                IfoMachine machine = GetBaseMachine(loader, offUOM, minLatOff, maxLatOff, inlineOff, machineName);
                int seedCount = GetSeedingOperationCount(taskRegion);
                IfoComponent seedingComp = null;
                IfoContainer seedingCont = null;
                // A shared "Seeding" component and "Hoppers" container are created only when there
                // is more than one seeding operation. They sit at lateral 0 with the full machine
                // width, and the seeding operations nest under them. Otherwise every operation
                // sits directly under the machine.
                if (seedCount > 1)
                {
                    seedingComp = loader.AddComponent(machine,
                        "Seeding", "Seeding", "", offUOM, 0, maxLatOff - minLatOff, 0, 0, FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);
                    seedingCont = loader.AddContainer(machine, "Hoppers", "Seed Hoppers", "", _UOMFactory.GetUOMValue2(MPS_UOM_Units.uomNone));
                }
                int operationIndex = 0;
                foreach (ILogOperation log in taskRegion.LogOperations)
                {
                    operationIndex++;
                    Debug.WriteLine(log.OperationClass);
                    double inlOff;
                    double latOff;
                    double width;
                    GetComponentPosition(log, out width, out latOff, out inlOff);
                    IfoComponentParent componentParent = null;
                    if (log.OperationClass.ToString() == "dtiSeeding")
                    {
                        componentParent = seedingComp != null ? (IfoComponentParent)seedingComp : (IfoComponentParent)machine;
                    }
                    else
                    {
                        componentParent = machine;
                    }
                    FODM_SourceModes source = FODM_SourceModes.mpsManualEntry;
                    // An infinite width means the operation has no rate sections, as traced in
                    // GetComponentPosition. The machine's full width is used instead, with the
                    // source set to machine.
                    if (double.IsInfinity(width))
                    {
                        width = machine.MaxWidth.Value;
                        source = FODM_SourceModes.mpsMachine;
                    }
                    // The code is the operation class followed by the ID. The name drops the first
                    // three characters, so "dtiSeeding" becomes "Seeding".
                    IfoComponent comp = loader.AddComponent(componentParent,
                        log.OperationClass.ToString() + log.ID.ToString(), log.OperationClass.ToString().Substring(3), "",
                        offUOM, latOff, width, inlOff, 0,
                         source , FODM_SourceModes.mpsNone);
                    if (comp != null)
                    {
                        IfoContainerParent containerParent = null;
                        if (log.OperationClass.ToString() == "dtiSeeding")
                        {
                            containerParent = seedingCont != null ? (IfoContainerParent)seedingCont : (IfoContainerParent)machine;
                        }
                        else
                        {
                            containerParent = machine;
                        }
                        IfoContainer container = loader.AddContainer(containerParent, "Container" + log.ID,
                            "Container" + log.ID, "", _UOMFactory.GetUOMValue2(MPS_UOM_Units.uomNone));
                        // meterCount counts rate meters only. It decides both the container's XREF
                        // here and whether GetSubParts makes a sub-component and sub-container for
                        // each meter.
                        int meterCount = 0;
                        foreach (IMeter meter in log.Meters)
                        {
                            if (IsMeterRate(meter))
                                meterCount++;
                        }
                        if (meterCount <= 1)
                        {
                            container.XREF = log;
                        }
                        else
                            container.XREF = null;
                        // Down-force meters are set aside and skipped here, then handled together
                        // by ProcessDownForceMeters after all the other meters of this operation.
                        List<IMeter> dfList = new List<IMeter>();
                        foreach (IMeter meter in log.Meters)
                        {
                            IEquipmentElement element = GetBestMeterElement(meter);
                            if (element != null && element.Representation.DomainID.StartsWith("vrDownForce", StringComparison.OrdinalIgnoreCase))
                            {
                                dfList.Add(meter);
                                continue;
                            }
                            else if (IsMeterRate(meter) && IsMeterEnabled(log, meter))
                            {

                                // Only rate meters that IsMeterEnabled accepts and that have an
                                // element with a VRColumn become sensors. Other meters are only
                                // written to the debug output.
                                if (element != null)
                                {
                                    if (element.VRColumn!= null)
                                    {
                                        Debug.WriteLine(element.Representation.DomainID);
                                        bool isRate = true;
                                        string key = "";
                                        string devKey = "Sensor";
                                        // Seed-rate elements use the key "SeedRate", and every
                                        // other element uses its own DomainID as the key.
                                        if (element.Representation.DomainID.StartsWith("vrSeedRate", StringComparison.OrdinalIgnoreCase))
                                        {
                                            key = "SeedRate";
                                            devKey = "Sensor";
                                        }
                                        else
                                        {
                                            key = element.Representation.DomainID;
                                            devKey = "Sensor";
                                        }

                                        IfoComponent subComponent = null;
                                        IfoContainer subContainer = null;
                                        if (isRate)
                                        {
                                            // When there are several rate meters, the sensor goes
                                            // under that meter's own sub-component and
                                            // sub-container. With one, it goes under the
                                            // operation's component and container.
                                            GetSubParts(loader, offUOM, log, comp, container, meterCount, meter, ref subComponent, ref subContainer);

                                            ImpsUOMValue colUOM = GetElementUOM(element);
                                            Debug.WriteLine(colUOM.Name);
                                            IfoSensor sensor = loader.AddSensor(subComponent,
                                                devKey + meter.ID, devKey + meter.ID, "",
                                                key, colUOM, false, true, null, subContainer);
                                            // If AddSensor returns null, a sensor already in the
                                            // summary with the code-like name "Sensor" plus the
                                            // meter ID is used instead.
                                            if (sensor == null)
                                            {
                                                foreach (IfoSensor sensor2 in loader.Summary.Sensors)
                                                {
                                                    if (sensor2.Name == devKey + meter.ID)
                                                    {
                                                        sensor = sensor2;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (sensor != null)
                                            {

                                                // A single-section meter is linked to that section,
                                                // so its engagement follows that section. A
                                                // multi-section meter's sensor is linked to no
                                                // section and gets a slave sensor for each section.
                                                if (meter.Sections.Count == 1)
                                                {
                                                    sensor.XREF = new SectionMeter(meter.Sections[0], element);
                                                }
                                                else
                                                {
                                                    sensor.XREF = new SectionMeter(null, element);
                                                    AddSectionComponents(loader, offUOM, meter, element, subComponent, subContainer, sensor, log);
                                                }
                                            }
                                            else
                                                Debug.WriteLine(operationIndex + meter.ID);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Debug.WriteLine(operationIndex + meter.ID);
                            }
                        }
                        // The down-force sensors are attached to this operation's component.
                        if (dfList.Count > 0)
                            ProcessDownForceMeters(dfList, loader, comp);


                    }
                }
                return machine;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                // Any failure makes GetMachine return null, and later calls such as
                // machine.MaxWidth will then throw in ReadAsApplied, which fails the read.
                return null;
            }

        }

        /// <summary>
        /// Adds a line component and a slave sensor for each section of a multi-section meter, and
        /// links each slave to its section for the engagement checks in ReadAsApplied. Down-force
        /// meters use the "DF_Margin" names and no container.
        /// </summary>
        private void AddSectionComponents(IfoSummaryLoader loader, ImpsUOM offUOM, IMeter meter, IEquipmentElement element,  IfoComponent subComponent, IfoContainer subContainer, IfoSensor sensor, ILogOperation logOperation)
        {
            string key = "";
            string devKey = "Sensor";
            if (element.Representation.DomainID.StartsWith("vrSeedRate", StringComparison.OrdinalIgnoreCase))
            {
                key = "SeedRate";
                devKey = "Sensor";
            }
            else if (element.Representation.DomainID.StartsWith("vrDownForce", StringComparison.OrdinalIgnoreCase))
            {
                // For down-force, the container is cleared only for this call; the caller's
                // sub-container is left unchanged.
                key = "DF_Margin";
                devKey = key;
                subContainer = null;
            }
            else
            {
                key = element.Representation.DomainID;
                devKey = "Sensor";
            }

            foreach (ISection section in meter.Sections)
            {
                // When the operation has a ProductInfoUse, only sections whose ID appears in it
                // get a line component. Otherwise every section of the meter gets one.
                if (logOperation.ProductInfoUse != null)
                {
                    foreach (ISection info in logOperation.ProductInfoUse.Sections)
                    {
                        if (section.ID == info.ID)
                        {
                            double lo = _UOMFactory.Convert(section.LateralOffset.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(section.LateralOffset.SourceUnitOfMeasure.DomainID), offUOM);
                            double width = _UOMFactory.Convert(section.Width.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(section.Width.SourceUnitOfMeasure.DomainID), offUOM);
                            // The section offset is made relative to the sub-component's center. A
                            // section at 90 inches under a sub-component centered at 60 is placed
                            // at 30.
                            lo = lo - subComponent.Offset.CenterLateralOffset.Value;
                            IfoComponent lineComponent = loader.AddComponent(subComponent,
                                devKey + section.ID.ToString(), devKey + section.ID.ToString(), "",
                                offUOM, lo, width, 0, 0,
                                FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);

                            if (lineComponent != null)
                            {
                                // The slave sensor is named with the prefix, the meter ID, a colon
                                // and the section ID. The line component's code, "Sensor" plus the
                                // section ID, is what ProcessDownForceMeters searches for.
                                IfoSensor sectionSensor = loader.AddSlaveSensor(lineComponent,
                                    devKey + meter.ID + ":" + section.ID.ToString(), devKey + meter.ID + ":" + section.ID.ToString(), "",
                                    sensor, subContainer);
                                sectionSensor.XREF = new SectionMeter(section, element);
                            }

                        }
                    }
                }
                else
                {
                    double lo = _UOMFactory.Convert(section.LateralOffset.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(section.LateralOffset.SourceUnitOfMeasure.DomainID), offUOM);
                    double width = _UOMFactory.Convert(section.Width.SourceValue, _UOMFactory.DeereUOMToTorraNorUOM(section.Width.SourceUnitOfMeasure.DomainID), offUOM);
                    lo = lo - subComponent.Offset.CenterLateralOffset.Value;
                    IfoComponent lineComponent = loader.AddComponent(subComponent,
                        devKey + section.ID.ToString(), devKey + section.ID.ToString(), "",
                        offUOM, lo, width, 0, 0,
                        FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);

                    if (lineComponent != null)
                    {
                        IfoSensor sectionSensor = loader.AddSlaveSensor(lineComponent,
                            devKey + meter.ID + ":" + section.ID.ToString(), devKey + meter.ID + ":" + section.ID.ToString(), "",
                            sensor, subContainer);
                        sectionSensor.XREF = new SectionMeter(section, element);
                    }
                }
            }
        }

        /// <summary>
        /// With more than one rate meter, adds a sub-component for this meter, placed relative to
        /// the operation component's center, and a sub-container linked to the operation for
        /// AddMachineToRegion. With one rate meter, the operation's own component and container are
        /// returned.
        /// </summary>
        private void GetSubParts(IfoSummaryLoader loader, ImpsUOM offUOM, ILogOperation logOperation, IfoComponent component, IfoContainer container, int meterCount, IMeter meter, ref IfoComponent subComponent, ref IfoContainer subContainer)
        {
            if (meterCount > 1)
            {
                double latOff;
                double inlOff;
                double width;
                GetMeterPosition(meter, out width, out latOff, out inlOff);
                // For example, a meter centered at 120 under a component centered at 80 gets a
                // lateral offset of 40.
                latOff = latOff - component.Offset.CenterLateralOffset.Value;
                subComponent = loader.AddComponent(component,
                    logOperation.OperationClass.ToString() + ":" + logOperation.ID.ToString() + ":" + meter.ID.ToString(), logOperation.OperationClass.ToString().Substring(3), "",
                    offUOM, latOff, width, inlOff, 0,
                    FODM_SourceModes.mpsManualEntry, FODM_SourceModes.mpsNone);
                subContainer = loader.AddContainer(container, "Container:" + logOperation.ID.ToString() + ":" + meter.ID.ToString(),
                    "Container:" + logOperation.ID.ToString() + ":" + meter.ID.ToString(), "", _UOMFactory.GetUOMValue2(MPS_UOM_Units.uomNone));
                subContainer.XREF = logOperation;
            }
            else
            {
                subComponent = component;
                subContainer = container;
            }
        }

        /// <summary>
        /// Adds one "DF_Margin" sensor for each down-force meter under the given component. When
        /// there are several such meters, it also adds a slave sensor for each section under the
        /// seed-rate line component that has that section's ID. An exception stops the remaining
        /// meters, but the machine is still built.
        /// </summary>
        private void ProcessDownForceMeters(List<IMeter> dfMeters, IfoSummaryLoader loader, IfoComponent seedingComponent)
        {
            try
            {
                foreach (IMeter meter in dfMeters)
                {
                    string key = "DF_Margin";
                    string devKey = key;
                    IEquipmentElement element = GetBestMeterElement(meter);
                    ImpsUOMValue colUOM = GetElementUOM(element);
                    // Down-force sensors take no container. If AddSensor returns null, the
                    // existing sensor with the same name is looked up.
                    IfoSensor dfSensor = loader.AddSensor(seedingComponent,
                        devKey + meter.ID, devKey + meter.ID, "",
                        key, colUOM, false, true, null, null);
                    if (dfSensor == null)
                    {
                        foreach (IfoSensor sensor2 in loader.Summary.Sensors)
                        {
                            if (sensor2.Name == devKey + meter.ID)
                            {
                                dfSensor = sensor2;
                                break;
                            }
                        }
                    }
                    dfSensor.XREF = new SectionMeter(null, element);
                    // Section links are made only when more than one down-force meter exists. A
                    // single down-force meter keeps only its whole-meter link with no section.
                    if (dfMeters.Count > 1)
                    {

                        foreach (ISection section in meter.Sections)
                        {
                            foreach (IMeter sectionMeter in section.ReferringMeters)
                            {
                                if (IsMeterRate(sectionMeter))
                                {
                                    IEquipmentElement sectionElement = GetBestMeterElement(sectionMeter);
                                    if (sectionElement != null)
                                    {
                                        if (sectionElement.VRColumn != null)
                                        {
                                            if (sectionElement.Representation.DomainID.StartsWith("vrSeedRate", StringComparison.OrdinalIgnoreCase))
                                            {
                                                foreach (IfoComponent subFoComp in loader.Summary.Components)
                                                {
                                                    // The component code matches what
                                                    // AddSectionComponents gave the seed-rate line
                                                    // components, so this step relies on those having
                                                    // been created earlier in GetMachine.
                                                    if (subFoComp.Code.Equals("Sensor" + section.ID.ToString()))
                                                    {
                                                        IfoSensor rateSensor = null;
                                                        // If AddSlaveSensor throws, the slave sensor with
                                                        // the same name is looked up in the summary instead.
                                                        try
                                                        {
                                                            rateSensor = loader.AddSlaveSensor(subFoComp,
                                                                devKey + meter.ID + ":" + section.ID.ToString(), devKey + meter.ID + ":" + section.ID.ToString(), "",
                                                                dfSensor, null);
                                                        }
                                                        catch
                                                        {
                                                            if (rateSensor == null)
                                                            {
                                                                foreach (IfoSensor sensor2 in loader.Summary.Sensors)
                                                                {
                                                                    if (sensor2.Name == devKey + meter.ID + ":" + section.ID.ToString()) 
                                                                    {
                                                                        rateSensor = sensor2;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // The link holds the section and the down-force
                                                        // element, not the seed-rate element. Only the first
                                                        // matching component is used.
                                                        rateSensor.XREF = new SectionMeter(section, element);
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
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
            }

        }

        /// <summary>
        /// Uses the name "Unknown Machine" when no name is given.
        /// </summary>
        private IfoMachine GetBaseMachine(IfoSummaryLoader loader, ImpsUOM offUOM, double minLatOff, double maxLatOff, double inlineOff)
        {
            return GetBaseMachine(loader, offUOM, minLatOff, maxLatOff, inlineOff, "Unknown Machine");
        }


        /// <summary>
        /// The machine's maximum width and its offset width are both max minus min. For example,
        /// limits of -240 and 240 give 480 in the offset unit.
        /// </summary>
        private IfoMachine GetBaseMachine(IfoSummaryLoader loader, ImpsUOM offUOM, double minLatOff, double maxLatOff, double inlineOff, string machineName)
        {
            IfoMachine machine = loader.AddMachine(Guid.NewGuid().ToString(), machineName, machineName, true, _UOMFactory.GetUOMValue(MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone), offUOM, 0, 0, inlineOff, 0);
            machine.MaxWidth.LoadValue(maxLatOff - minLatOff, offUOM.Unit, MPS_UOM_Units.uomNone);
            machine.Offset.Initialize(offUOM.Unit, 0, inlineOff, 0, maxLatOff - minLatOff);
            return machine;
        }


        /// <summary>
        /// Widens the caller's limits over every section of every equipment configuration,
        /// converted to the offset unit. Because the caller starts at 0, one section at offset 100
        /// with width 40 leaves min at 0 and sets max to 120.
        /// </summary>
        private void GetMachineLimits(ILogBlock logBlock, ImpsUOM offUOM,
            ref double minLatOff, ref double maxLatOff, ref double inlineOff)
        {
            foreach (IEquipmentConfiguration ec in logBlock.ConfigBlock.EquipmentConfigurations)
            {
                Debug.WriteLine("EquipmentConfiguration");
                if (ec.ActiveNavigationReference != null)
                {
                    inlineOff = _UOMFactory.DeereUOMToTorraNorUOMValue(ec.ActiveNavigationReference.InlineOffset.SourceUnitOfMeasure.DomainID, ec.ActiveNavigationReference.InlineOffset.SourceValue).Convert(offUOM.Unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    // The inline offset is negated and halved, so 40 becomes -20. When several
                    // configurations have a navigation reference, the last one is kept.
                    inlineOff = -inlineOff / 2;
                }
                foreach (ISection section in ec.Sections)
                {
                    double lo = _UOMFactory.DeereUOMToTorraNorUOMValue(section.LateralOffset.SourceUnitOfMeasure.DomainID, section.LateralOffset.SourceValue).Convert(offUOM.Unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    double width = _UOMFactory.DeereUOMToTorraNorUOMValue(section.Width.SourceUnitOfMeasure.DomainID, section.Width.SourceValue).Convert(offUOM.Unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone);
                    double limit = lo - (width / 2);
                    if (limit < minLatOff)
                        minLatOff = limit;
                    limit = lo + (width / 2);
                    if (limit > maxLatOff)
                        maxLatOff = limit;

                    Debug.WriteLine(String.Format("{0:F2} {1:F2} -- {2:F2} {3:F2}", lo, width, minLatOff, maxLatOff));

                }
            }
        }

        /// <summary>
        /// Counts the operations whose class is "dtiSeeding". The inner loops only write section
        /// IDs and counts of referring meters to the debug output.
        /// </summary>
        private static int GetSeedingOperationCount(ILogTaskRegion taskRegion)
        {
            int count = 0;
            foreach (ILogOperation log in taskRegion.LogOperations)
            {
                if (log.OperationClass.ToString() == "dtiSeeding")
                {
                    foreach (IMeter meter in log.Meters)
                    {
                        foreach (ISection sec in meter.Sections)
                        {
                            Debug.WriteLine(sec.ID + ", " + sec.ReferringMeters.Count);
                        }
                    }
                    count++;
                }
            }
            return count;
        }



        /// <summary>
        /// Chemicals and fertilizers become products, and any other input gives null. An exception
        /// is written to the debug output and also gives null.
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
                return null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                return null;
            }
        }
        /// <summary>
        /// The chemical type's name, compared without regard to case, selects the product type.
        /// Herbicide and any unlisted name stay Spray, and Nitrogen Stabilizer counts as Additive.
        /// </summary>
        private IfoProduct AddChemical(IfoSummaryLoader3 loader, IProduct cropInput, ImpsUOMValue sensorValue)
        {
            FODM_ProductTypes type = FODM_ProductTypes.mpsProductType_Spray;
            IChemical chemical = cropInput as IChemical;
            if (chemical.ChemicalType.Name.Equals("Additive", StringComparison.OrdinalIgnoreCase))
                type = FODM_ProductTypes.mpsProductType_Additive;
            if (chemical.ChemicalType.Name.Equals("Carrier", StringComparison.OrdinalIgnoreCase))
                type = FODM_ProductTypes.mpsProductType_Carrier;
            if (chemical.ChemicalType.Name.Equals("Fungicide", StringComparison.OrdinalIgnoreCase))
                type = FODM_ProductTypes.mpsProductType_Fungicide;
            if (chemical.ChemicalType.Name.Equals("Growth Regulator", StringComparison.OrdinalIgnoreCase))
                type = FODM_ProductTypes.mpsProductType_GrowthRegulator;
            if (chemical.ChemicalType.Name.Equals("Herbicide", StringComparison.OrdinalIgnoreCase))
                type = FODM_ProductTypes.mpsProductType_Spray;
            if (chemical.ChemicalType.Name.Equals("Insecticide", StringComparison.OrdinalIgnoreCase))
                type = FODM_ProductTypes.mpsProductType_Insecticide;
            if (chemical.ChemicalType.Name.Equals("Nitrogen Stabilizer", StringComparison.OrdinalIgnoreCase))
                type = FODM_ProductTypes.mpsProductType_Additive;

            // A product already in the summary under this input's ID is reused. A new one takes
            // its ID as key and its Key as GUID.
            IfoProduct product = loader.Summary.Products[cropInput.ID.ToString()];
            if (product == null)
            {
                product = loader.AddProductEx(chemical.ID.ToString(), chemical.Name, "",
                    _UOMFactory.GetUOM2(GetUnits(chemical.MaterialClassification, sensorValue)), type, GetForm(chemical.MaterialClassification),null);
                product.GUID = product.Key;
            }
            return product;
        }

        /// <summary>
        /// Works like AddChemical, but always with the fertilizer product type. The unit and form
        /// come from the material classification.
        /// </summary>
        private IfoProduct AddFertilizer(IfoSummaryLoader3 loader, IProduct cropInput, ImpsUOMValue sensorValue)
        {
            IfoProduct product = loader.Summary.Products[cropInput.ID.ToString()];

            if (product == null)
            {
                IFertilizer fertilizer = (IFertilizer)cropInput;
                product = loader.AddProductEx(fertilizer.ID.ToString(), fertilizer.Name, "",
                    _UOMFactory.GetUOM2(GetUnits(fertilizer.MaterialClassification, sensorValue)), FODM_ProductTypes.mpsProductType_Fertilizer, GetForm(fertilizer.MaterialClassification), null);
                product.GUID = product.Key;
            }
            return product;
        }
        /// <summary>
        /// The sensor value's numerator unit is used when there is one. Without it, dry gives
        /// pounds per acre, liquid pints per acre, gaseous cubic feet per acre, and anything else
        /// no unit.
        /// </summary>
        private MPS_UOM_Units GetUnits(MaterialClassification materialClass, ImpsUOMValue sensorValue)
        {
            if (sensorValue == null)
            {
                switch (materialClass)
                {
                    case MaterialClassification.Dry:
                        return MPS_UOM_Units.uomPoundPerAcre;
                    case MaterialClassification.Liquid:
                        return MPS_UOM_Units.uomPintPerAcre;
                    case MaterialClassification.Gaseous:
                        return MPS_UOM_Units.uomCubicFootPerAcre;
                    case MaterialClassification.None:
                        return MPS_UOM_Units.uomNone;
                    default:
                        return MPS_UOM_Units.uomNone;
                }
            }
            else
            {
                return sensorValue.Numerator;
            }
        }
        
        /// <summary>
        /// Only dry and liquid map to a form of their own; all other classifications map to
        /// unknown.
        /// </summary>
        private FODM_ProductForms GetForm(MaterialClassification materialClass)
        {
            switch (materialClass)
            {
                case MaterialClassification.Dry:
                    return FODM_ProductForms.FODM_ProductForm_Dry;
                case MaterialClassification.Liquid:
                    return FODM_ProductForms.FODM_ProductForm_Liquid;
                default:
                    return FODM_ProductForms.FODM_ProductForm_Unknown;
            }
        }

        /// <summary>
        /// Registers a mix product under a fresh GUID string used as both key and name, with a
        /// pints-per-acre application unit. It adds the carrier as a mix element and then each
        /// component. Each element's product goes through AddProduct, so chemicals and fertilizers
        /// are reused by ID.
        /// </summary>
        private IfoProduct AddProductMix(IfoSummaryLoader3 loader, IProductMixUse productMixUse, ImpsUOMValue sensorValue)
        {
            IfoProduct product = null;
            string key = "";
            key = Guid.NewGuid().ToString();

            product = loader.Summary.Products[key];
            if (product == null)
            {
                product = loader.AddProductEx(key, key.Length == 0 ? "Product Mix" : key, "",
                    _UOMFactory.GetUOM2(MPS_UOM_Units.uomPintPerAcre),
                    FODM_ProductTypes.mpsProductType_Mix,
                    FODM_ProductForms.FODM_ProductForm_Liquid,
                    SolutionRateToQuantity(productMixUse.SolutionRate));
                product.GUID = product.Key;

                // The carrier element uses the mix's overall solution rate as its quantity and is
                // set as the Carrier first.
                ImpsUOMValue qty = SolutionRateToQuantity(productMixUse.SolutionRate);
                IfoProduct prod = AddProduct(loader, productMixUse.MixCarrier.Product, qty);
                IfoMixElement me = product.MixElements.Create(prod, qty);
                product.MixElements.Carrier = me;

                foreach (IProductMixComponent component in productMixUse.Components)
                {
                    Debug.WriteLine("MixElement: " + component.Product.Name + " in " + component.SolutionRate.TargetValue.ToString("N2") + " " + component.SolutionRate.TargetUnitLabel);
                    qty = SolutionRateToQuantity(component.SolutionRate);
                    prod = AddProduct(loader, component.Product, qty);
                    me = product.MixElements.Create(prod, qty);
                    // A component whose product has the same ID as the carrier becomes the Carrier
                    // in place of the first element.
                    if (productMixUse.MixCarrier.Product.ID == component.Product.ID)
                        product.MixElements.Carrier = me;
                }
            }
            return product;
        }

        /// <summary>
        /// Keeps only the numerator of the rate's mapped unit. A rate of 10 in some unit per acre
        /// becomes a quantity of 10 in that numerator unit.
        /// </summary>
        private ImpsUOMValue SolutionRateToQuantity(VariableNumber rate) 
        {
            MPS_UOM_Units unit = _UOMFactory.DeereUOMToTorraNorUOM(rate.SourceUnitOfMeasure.DomainID).Numerator;
            return _UOMFactory.GetUOMValue3(unit, rate.SourceValue);
        }

        /// <summary>
        /// Defaults to a seed-type product in seeds per acre. A sensor value in mass per area
        /// changes it to dry form in pounds per acre. An existing product with the variety's ID is
        /// reused.
        /// </summary>
        private IfoProduct AddVariety(IfoSummaryLoader3 loader, ICropVariety cropInput, ImpsUOMValue sensorValue)
        {
            IfoProduct product = loader.Summary.Products[cropInput.ID.ToString()];
            if (product == null)
            {
                ICropVariety variety = cropInput;
                FODM_ProductTypes type = FODM_ProductTypes.mpsProductType_Seed;
                FODM_ProductForms form = FODM_ProductForms.FODM_ProductForm_Seed;
                ImpsUOM appUOM = _UOMFactory.GetUOM2(MPS_UOM_Units.uomSeedPerAcre);
                if (sensorValue != null)
                {
                    if (sensorValue.Domain == MPS_UOM_Domains.uomDomainMassPerArea)
                    {
                        type = FODM_ProductTypes.mpsProductType_Seed;
                        form = FODM_ProductForms.FODM_ProductForm_Dry;
                        appUOM = _UOMFactory.GetUOM2(MPS_UOM_Units.uomPoundPerAcre);
                    }
                }
                product = loader.AddProductEx(variety.ID.ToString(), variety.Name, "",
                    appUOM, type, form, null);
                product.GUID = product.Key;
            }

            return product;
        }
       

        #endregion

        #region _FODFactory Members
        /// <summary>
        /// Returns the key kept by the base class.
        /// </summary>
        public String Key
        {
            get { return _key; }
        }

        public String FullPath
        {
            get { return _fullPath; }
        }
        public String Folder
        {
            get { return _folder; }
        }
        public String Name
        {
            get { return _name; }
        }
        public String Extension
        {
            get { return _extension; }
        }
        /// <summary>
        /// Sites are added as longitude and latitude, so the file reports itself as not Cartesian.
        /// </summary>
        public Boolean Cartesian
        {
            get { return false; }
        }
        /// <summary>
        /// A fixed projection code is returned for every file of this type.
        /// </summary>
        public String ProjectionCode
        {
            get { return "4326"; }
        }
        /// <summary>
        /// GetLoadedRegion reads Grower, Farm, Field and Task from this collection.
        /// </summary>
        public IfoProperties Properties
        {
            get { return _properties; }
        }
        /// <summary>
        /// Selected and Tag only store what callers assign and are not read by the reading code
        /// here.
        /// </summary>
        public Boolean Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }
        public Object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }
        #endregion
    }
}
