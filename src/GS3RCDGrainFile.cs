/*
 * Converts the grain-harvest log blocks of an EIC RCD log stream into FODM summary data and
 * exposes the result as a COM-visible file object. ReadCore imports the stream, builds
 * equipment-dynamics settings from the parameter collection, and totals the shape count of every
 * block so progress covers the whole file. It then passes each block that has a harvest operation
 * to ReadHarvest, and always releases the stream at the end. ReadHarvest takes crop, load,
 * calibration and farm/field data from the block setup and writes device properties. It gets a
 * region loader, optionally shared between blocks through the regionKeys list, and adds one site
 * per point shape. GetMachine registers the combine, its grain tank, separator and two sensors,
 * whose sensor uses ReadHarvest later looks up by index, while _shapesRead carries the progress
 * count from one block to the next.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using EIC = JohnDeere.EIC.Models;
using RCD = JohnDeere.EIC.Models.RCD;
using UOM = TorraNor.COM.UOM;
using IMPS = TorraNor.COM.FODM;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// The class implements this interface with no members, next to its AutoDispatch class
    /// interface.
    /// </summary>
    public interface _GS3RCDGrainFile
    {
    }

    /// <summary>
    /// The fixed Guid and ProgId identify the class to COM clients, and AutoDispatch gives them a
    /// late-bound dispatch interface over the public members.
    /// </summary>
    [Guid( "3F107579-C3F6-4552-A632-F6BA9E21B6FD" )]
    [ClassInterface( ClassInterfaceType.AutoDispatch ), ProgId( "eicFOD.GS3RCDGrainFile" )]
    public class GS3RCDGrainFile : RCDBaseFile, IMPS.IfoFile, _GS3RCDGrainFile
    {
        // Shapes counted for progress so far in this file, over all its blocks.
        private long _shapesRead = 0;

        #region construction

        /// <summary>
        /// The constructor is internal, so only code in this assembly can create the file object;
        /// the base class stores the stream, parameters and profile that ReadCore and ReadHarvest
        /// use.
        /// </summary>
        internal GS3RCDGrainFile( EIC.RCD.Log.ILogStream stream, System.Collections.Specialized.NameValueCollection parameters, string profile ) : base( stream, parameters, profile )
        {
        }
        #endregion

        #region overrides of RCDBaseFile

        protected override bool IsValidCore
        {
            get
            {
                // The file counts as valid only when the base class has found a grain-harvest
                // major task type; other task types are not accepted.
                return _majorTaskType == MajorTaskType.GrainHarvest;
            }
        }

        /// <summary>
        /// Returns true only if every harvest block was read and no progress callback asked to
        /// stop; any exception during import or processing gives false, and the stream is released
        /// on both paths.
        /// </summary>
        protected override bool ReadCore( IMPS.IfoSummaryLoader3 loader, IMPS.IfoCallBack callback, int fileIdx )
        {
            bool rc = true;

            try
            {
                // Import runs before ProcessSpatialLayers and before any access to LogBlocks,
                // inside the try, so the finally block releases the stream even if the import
                // fails.
                _stream.Import();

                bool transitionFilter = false;

                // Each parameter read in this method and in ReadHarvest must be present:
                // NameValueCollection.Get returns null for an absent key, the call on that null
                // throws, and the outer catch then makes the whole read return false.
                if ( _parameters.Get( "UseStatusTransitionFilter" ).Equals( "true", StringComparison.OrdinalIgnoreCase ) )
                    transitionFilter = true;

                EIC.RCD.Log.EquipmentDynamicsInfo dynamics = new EIC.RCD.Log.EquipmentDynamicsInfo( transitionFilter, false );

                if ( transitionFilter )
                {
                    // The on/off delays are used only when the transition filter is on, and each
                    // parameter value is multiplied by 1000, so "2" becomes 2000; text that does
                    // not parse leaves 0.
                    int delay = 0;
                    int.TryParse( _parameters.Get( "StatusOnTransitionDelay" ).ToString(), out delay );
                    dynamics.StatusOnTransitionDelay = delay * 1000;

                    int delayoff = 0;
                    int.TryParse( _parameters.Get( "StatusOffTransitionDelay" ).ToString(), out delayoff );
                    dynamics.StatusOffTransitionDelay = delayoff * 1000;
                }

                // The yield and moisture delay overrides are applied as parsed, with no scaling,
                // and fall back to 0 when the text is not an integer.
                int yieldDelay = 0;
                int.TryParse( _parameters.Get( "OverrideYieldDelay" ).ToString(), out yieldDelay );
                dynamics.OverrideYieldDelay = yieldDelay;

                int moistureDelay = 0;
                int.TryParse( _parameters.Get( "OverrideMoistureDelay" ).ToString(), out moistureDelay );
                dynamics.OverrideMoistureDelay = moistureDelay;

                try
                {
                    // If the overload that takes dynamics throws for any reason, the parameterless
                    // call runs instead, so the filter and delay settings above are then not
                    // applied.
                    _stream.ProcessSpatialLayers( dynamics );
                }
                catch // for backwards compat
                {
                    _stream.ProcessSpatialLayers();
                }

                // The list lives for one ReadCore call and is shared by all blocks, mapping a
                // merge key to the task-region ID of the first block that produced it.
                SortedList regionKeys = new SortedList();

                // This pass only writes each operation class to debug output and has no effect on
                // the data that is loaded.
                foreach ( EIC.RCD.Log.ILogBlock logBlock in _stream.LogBlocks )
                {
                    // what are the different operation types?
                    EIC.RCD.Log.ILogTaskRegion tr = logBlock.ConfigBlock.TaskRegion;
                    foreach ( EIC.RCD.Log.ILogOperation lo in tr.LogOperations )
                    {
                        Debug.WriteLine( lo.OperationClass.ToString() );
                    }
                }

                // The shape counts of every block, including those without a harvest operation,
                // are summed here and used as the progress denominator; for example, blocks of 300
                // and 200 shapes give 500.
                long recordCount = 0;
                foreach ( EIC.RCD.Log.ILogBlock logBlock in _stream.LogBlocks )
                {
                    recordCount += logBlock.ConfigBlock.TaskRegion.SpatialLayer.ShapeCount;
                }
                // The counter is reset so each read starts progress from zero, and ReadHarvest
                // carries it on from one block to the next.
                _shapesRead = 0;

                foreach ( EIC.RCD.Log.ILogBlock logBlock in _stream.LogBlocks )
                {
                    // what are the different operation types?
                    bool isHarvest = false;
                    EIC.RCD.Log.ILogTaskRegion tr = logBlock.ConfigBlock.TaskRegion;
                    foreach ( EIC.RCD.Log.ILogOperation lo in tr.LogOperations )
                    {
                        // A block is read only when one of its operations has the class text
                        // "dtiHarvest"; other blocks are skipped and leave rc unchanged.
                        if ( lo.OperationClass.ToString().Equals( "dtiHarvest" ) )
                        {
                            isHarvest = true;
                            break;
                        }

                    }

                    if ( isHarvest )
                    {
                        rc = ReadHarvest( callback, fileIdx, recordCount, loader, logBlock, regionKeys );
                    }

                    // A false result from ReadHarvest, caused by an exception or by the callback
                    // asking to stop, ends the loop so later blocks are not read.
                    if ( !rc )
                        break;
                }
            }
            catch ( Exception ex )
            {
                Debug.WriteLine( ex.Message );
                rc = false;
            }
            finally
            {
                // Releases the lock currently on the RCD file.
                _stream.Release();
            }
            return rc;
        }

        #endregion
        /// <summary>
        /// Reads one log block into the loader and returns false on any exception or when the
        /// progress callback returns false; it uses the regionKeys list that ReadCore shares
        /// between blocks.
        /// </summary>
        private bool ReadHarvest( IMPS.IfoCallBack callback, int fileIdx, long recordCount, IMPS.IfoSummaryLoader3 loader, EIC.RCD.Log.ILogBlock logBlock, SortedList regionKeys )
        {

            bool rc = true;
            IMPS.FODM_MappableStates mappableState = IMPS.FODM_MappableStates.mpsMappable;
            // recordingState is set per shape only when a yield-wet-mass column is found, so in a
            // shape without that column it keeps the value from the previous shape, or true for
            // the first shape.
            bool recordingState = true;

            double epochTime = 0;
            double dX = 0;
            double dY = 0;
            short sHeading = 0;

            // Counting starts from the shapes already counted in earlier blocks, so the progress
            // test and percentage cover the whole file.
            long recordCounter = _shapesRead;

            // These UOM values are created once and reloaded for every shape before being passed
            // to AddFCDSite.
            UOM.ImpsUOMValue duration = _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomSecond, UOM.MPS_UOM_Units.uomNone );
            UOM.ImpsUOMValue deltaDistance = _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomInch, UOM.MPS_UOM_Units.uomNone );
            UOM.ImpsUOMValue swathWidth = _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomInch, UOM.MPS_UOM_Units.uomNone );
            UOM.ImpsUOMValue elevation = _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomFoot, UOM.MPS_UOM_Units.uomNone );
            UOM.ImpsUOMValue flowRate = _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomSecond );
            UOM.ImpsUOMValue moisture = _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomPercent, UOM.MPS_UOM_Units.uomNone );

            string variety = "";
            string commodity = "";
            string load = "";
            string loadNumber = "";
            string destination = "";

            IMPS.IfoDomain farmDomain = null;
            IMPS.IfoDomain fieldDomain = null;
            EIC.RCD.Setup.ICrop eicCrop = null;
            EIC.RCD.Setup.ICropVariety eicVariety = null;
            IMPS.IfoProduct fodmProduct = null;

            // Site times are seconds since 1970-01-01 00:00, found by subtracting this value from
            // each shape time.
            DateTime epoch = new DateTime( 1970, 1, 1 );

            try
            {

                EIC.RCD.Setup.ISetup eicSetup = logBlock.ConfigBlock.Setup;
                // Only the first machine in the setup is used; with no machines GetMachine gets
                // null and falls back to its default description.
                IMPS.IfoMachine machine = GetMachine( loader, eicSetup.Machines.Count > 0 ? eicSetup.Machines[0] : null );

                EIC.RCD.Log.ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;
                double grainCalibration = 0;
                double moistureCalibration = 0;

                string SerialNumber = "N/A";
                // A serial number that is blank after trimming is replaced by the machine name,
                // and with no machines the text stays "N/A"; the serial is stored untrimmed.
                if ( eicSetup.Machines.Count > 0 )
                    SerialNumber = eicSetup.Machines[0].SerialNumber.Trim().Length > 0 ? eicSetup.Machines[0].SerialNumber : eicSetup.Machines[0].Name;

                string Grower = "";
                if ( eicSetup.Clients.Count > 0 )
                    Grower = eicSetup.Clients[0].Name;

                // Load, crop, product and calibration values are overwritten by each operation in
                // turn, so the last operation that supplies a value decides it.
                foreach ( EIC.RCD.Log.ILogOperation logOperation in taskRegion.LogOperations )
                {
                    if ( !rc ) // range check could have failed
                        break;

                    if ( logOperation.Load != null )
                    {
                        loadNumber = logOperation.Load.Number.ToString();
                        load = logOperation.Load.Name.ToString();
                        if ( logOperation.Load.LoadDestination != null )
                            destination = logOperation.Load.LoadDestination.Name.ToString();
                    }
                    else
                        Debug.WriteLine( "Load = NULL" );

                    Debug.WriteLine( "LoadNumber: " + loadNumber );


                    // combine
                    if ( logOperation.Product is EIC.RCD.Setup.IChemical )
                    {
                    }
                    else if ( logOperation.Product is EIC.RCD.Setup.IFertilizer )
                    {
                    }
                    else if ( logOperation.CropVariety != null )
                    {

                        eicVariety = logOperation.CropVariety;
                        if ( eicVariety != null )
                            variety = eicVariety.Name;

                        eicCrop = logOperation.Crop;
                        commodity = eicCrop.Name;

                        // Products are keyed by "com" and the crop ID, for example "com17" for
                        // crop ID 17; an existing product is reused, and otherwise one is added
                        // under the same key.
                        fodmProduct = loader.Summary.Products["com" + eicCrop.ID.ToString()];

                        if ( fodmProduct == null )
                        {
                            UOM.ImpsCommodityUOM uom = null;

                            if ( eicCrop.Weight == null ) // this is a perishable
                            {
                                // A crop without a weight gets a pound-per-pound commodity unit,
                                // with the factor found by converting 1.0 from the Deere unit
                                // string to lb/lb, and a payable moisture of 1.0 when none is
                                // given.
                                uom = _UOMFactory.GetCommodityUOM( UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomPound, _UOMFactory.Convert( 1.0, _UOMFactory.GetUOM( _UOMFactory.DeereUOMToTorraNor( "lb1lb-1" ), UOM.MPS_UOM_Units.uomNone ), _UOMFactory.GetUOM( UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomPound ) ), eicCrop.StandardPayableMoisture == null ? 1.0 : eicCrop.StandardPayableMoisture.SourceValue, true, false );
                            }
                            else
                            {
                                // A crop with a weight uses lb per bushel from the crop's own
                                // unit, with the same 1.0 when no payable moisture is given.
                                uom = _UOMFactory.GetCommodityUOM( UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomBushel, _UOMFactory.Convert( eicCrop.Weight.SourceValue, _UOMFactory.GetUOM( _UOMFactory.DeereUOMToTorraNor( eicCrop.Weight.SourceUnitOfMeasure.DomainID ), UOM.MPS_UOM_Units.uomNone ), _UOMFactory.GetUOM( UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomBushel ) ), eicCrop.StandardPayableMoisture == null ? 1.0 : eicCrop.StandardPayableMoisture.SourceValue, true, false );
                            }

                            fodmProduct = loader.AddProductEx( "com" + eicCrop.ID, eicCrop.Name, "", (UOM.ImpsUOM)uom, IMPS.FODM_ProductTypes.mpsProductTypeCommodity, IMPS.FODM_ProductForms.fodmProductFormWet, null );
                        }
                    }

                    // Calibration is read from the measured elements whose column is yield wet
                    // mass or harvest moisture; the cast to IEquipmentElement throws if an element
                    // does not implement it, and the catch then makes the block fail.
                    foreach ( EIC.RCD.Log.IMeter meter in logOperation.Meters )
                    {
                        if ( meter.MeasuredElement != null )
                        {
                            EIC.RCD.Log.IMeasuredElement me = meter.MeasuredElement;
                            if ( ( (EIC.RCD.Log.IEquipmentElement)me ).VRColumn != null )
                            {
                                if ( ( (EIC.RCD.Log.IEquipmentElement)me ).VRColumn.RepresentationDomainId == "vrYieldWetMass" )
                                    grainCalibration = me.Calibration;
                                else
                                    if ( ( (EIC.RCD.Log.IEquipmentElement)me ).VRColumn.RepresentationDomainId == "vrHarvestMoisture" )
                                    moistureCalibration = me.Calibration;
                            }
                        }
                    }

                    // Negative calibrations are set to 0 after each operation, so the values
                    // written as device properties are never below zero.
                    if ( grainCalibration < 0 )
                        grainCalibration = 0;

                    if ( moistureCalibration < 0 )
                        moistureCalibration = 0;
                }
                fieldDomain = null;

                if ( logBlock.ConfigBlock.Setup.Fields != null )
                {
                    // add all the Farms to avoid duplicatioin err
                    foreach ( EIC.RCD.Setup.IFarm farm in logBlock.ConfigBlock.Setup.Farms )
                    {
                        farmDomain = loader.AddDomain( farm.ID.ToString(), farm.Name, IMPS.FODM_DomainTypes.FODM_DomainType_Farm, "", "" );
                    }


                    foreach ( EIC.RCD.Setup.IField field in logBlock.ConfigBlock.Setup.Fields )
                    {
                        fieldDomain = loader.AddDomain( field.ID.ToString(), field.Name, IMPS.FODM_DomainTypes.FODM_DomainType_Field, field.Farm.ID.ToString(), "" );
                    }

                    // After all fields are added, the first field's domain is looked up and used
                    // for the region; if Fields is null, the region gets a null field domain.
                    if ( logBlock.ConfigBlock.Setup.Fields.Count > 0 ) // just use the first field
                    {
                        EIC.RCD.Setup.IField field = logBlock.ConfigBlock.Setup.Fields[0];
                        fieldDomain = loader.Summary.Domains[field.ID.ToString()];
                    }
                }

                // When IgnoreLoads is "true" the load number is blanked; otherwise an empty load
                // number falls back to the variety, so with no load and variety "X" the load
                // number becomes "X".
                if ( _parameters.Get( "IgnoreLoads" ).Equals( "true", StringComparison.OrdinalIgnoreCase ) )
                    loadNumber = "";
                else if ( loadNumber.Length == 0 )
                    loadNumber = variety;


                loader.UpdateDeviceProperty( "SerialNumber", SerialNumber );
                loader.UpdateDeviceProperty( "Grower", Grower );
                loader.UpdateDeviceProperty( "Farm", Properties["Farm"].Value );
                loader.UpdateDeviceProperty( "Field", Properties["Field"].Value );
                loader.UpdateDeviceProperty( "Commodity", commodity );
                loader.UpdateDeviceProperty( "Variety", variety );
                // Calibrations are written in "N0" format, which rounds to a whole number and uses
                // the current culture's group separators.
                loader.UpdateDeviceProperty( "GrainCalibration", grainCalibration.ToString( "N0" ) );
                loader.UpdateDeviceProperty( "MoistureCalibration", moistureCalibration.ToString( "N0" ) );
                loader.UpdateDeviceProperty( "Load", load );
                loader.UpdateDeviceProperty( "LoadNumber", loadNumber );
                // LoadVar prefers the variety and uses the load number only when the variety is
                // empty.
                loader.UpdateDeviceProperty( "LoadVar", variety.Length > 0 ? variety : loadNumber );
                loader.UpdateDeviceProperty( "Filename", Name );
                loader.UpdateDeviceProperty( "Destination", destination );

                loader.UpdateDeviceProperty( "Season", taskRegion.CropSeason.ToString() );

                // The merge key joins stream name, farm, field, commodity, variety and load number
                // with "|", so blocks that agree on all six share one key.
                string mergeKey = _stream.Name + "|" + Properties["Farm"].Value + "|" + Properties["Field"].Value + "|" + commodity + "|" + variety + "|" + loadNumber;
                string regionKey = "";

                // When MergeRegions is "true", the first block with a given key stores its
                // task-region ID and later blocks with the same key reuse it, so GetRegion returns
                // the same region for them.
                if ( _parameters.Get( "MergeRegions" ).Equals( "true", StringComparison.OrdinalIgnoreCase ) )
                {
                    regionKey = (string)regionKeys[mergeKey];
                    if ( regionKey == null )
                    {
                        regionKey = taskRegion.ID.ToString();
                        regionKeys.Add( mergeKey, regionKey );
                    }
                }
                else
                {
                    regionKey = taskRegion.ID.ToString();
                }

                // When the file has no Task property, the region is labelled "Unknown Task".
                IMPS.IfoRegionLoader regionLoader = loader.GetRegion( regionKey, (int)IMPS.FODM_RegionTypes.FODM_RTYPE_LOGGING, fieldDomain, (Properties["Task"] == null ? "Unknown Task" : Properties["Task"].Value) );

                UOM.ImpsUOMValue grainFlowSu = null;
                UOM.ImpsUOMValue grainMoistureSu = null;

                // A region reused through a merge key already has its uses, so adding them again
                // is skipped and only the two sensor uses are looked up.
                if ( regionLoader.Region.MachineUses.Count == 0 ) // machine, product, container uses might not exist on the second pass
                {

                    regionLoader.AddMachineUse( machine, null, "", true );
                    // Sensor uses 1 and 2 are taken as grain flow and moisture, the order in which
                    // GetMachine adds those sensors; the product is linked to container use 1 with
                    // a factor of 1.0.
                    grainFlowSu = regionLoader.Region.SensorUses[1].Value;
                    grainMoistureSu = regionLoader.Region.SensorUses[2].Value;
                    IMPS.IfoProductUse productUse = regionLoader.AddProductUse( fodmProduct );
                    IMPS.IfoContainerUse containerUse = regionLoader.Region.ContainerUses[1];
                    regionLoader.LinkProductToContainer( productUse, containerUse, 1.0 );
                }
                else // on second pass, need to find sensoruses
                {
                    grainFlowSu = regionLoader.Region.SensorUses[1].Value;
                    grainMoistureSu = regionLoader.Region.SensorUses[2].Value;
                }


                // iterate through all the shapes for this log block
                taskRegion.SpatialLayer.ResetShapeCursor();
                // The loop stops at the last shape or as soon as the callback sets rc to false;
                // the cursor reset above starts it at the first shape.
                while ( taskRegion.SpatialLayer.MoveToNextShape() && rc )
                {
                    if ( callback != null )
                    {
                        // Progress is reported on the 1st, 101st, 201st shape read from the file
                        // and so on, because the counter goes on from the earlier blocks and is
                        // tested before it is incremented. A false return from the callback stops
                        // the shape loop and all later log blocks.
                        if ( recordCounter++ % 100 == 0 )
                        {
                            // The arithmetic is integer: with recordCount 500 and the counter at
                            // 101 after the increment, 10100 / 500 gives 20, which is added to
                            // fileIdx before being passed to Progress.
                            double progress = fileIdx + recordCounter * 100 / recordCount;
                            rc = callback.Progress( progress );
                        }
                    }

                    // The mappable state and swath width start fresh for each shape and are built
                    // up from the meters below.
                    mappableState = IMPS.FODM_MappableStates.mpsMappable;

                    double dWidth = 0;

                    foreach ( EIC.RCD.Log.ILogOperation logOperation in taskRegion.LogOperations )
                    {
                        EIC.RCD.Log.IMeter meter;
                        foreach ( EIC.RCD.Log.IMeter _meter in logOperation.Meters )
                        {
                            meter = _meter;
                            // Only meters with rates are read; a variable-representation column is
                            // preferred, and a defined-type column is checked only when that
                            // column is absent.
                            if ( meter.HasRates )
                            {
                                if ( meter.MeasuredElement != null && meter.MeasuredElement.VRColumn != null && meter.MeasuredElement.VRSpatialColumn.Value != null )
                                {
                                    JohnDeere.RepresentationSystem.VariableRepresentationColumn column = meter.MeasuredElement.VRSpatialColumn;

                                    JohnDeere.EIC.SpatialTools.Interfaces.ISpatialValueRepresentationNumber spatialValue = (JohnDeere.EIC.SpatialTools.Interfaces.ISpatialValueRepresentationNumber)meter.MeasuredElement.VRSpatialColumn.Value;

                                    if ( column.RepresentationDomainId.Equals( "vrYieldWetMass" ) )
                                    {
                                        // The point counts as recording only if at least one
                                        // section of the yield meter is on. Otherwise it is marked
                                        // not mappable further down.
                                        recordingState = false;

                                        foreach ( RCD.Log.ISection section in meter.Sections )
                                        {
                                            if ( section.RecordingState == RCD.Enums.RecordingState.On )
                                            {
                                                recordingState = true;
                                                // Section widths are summed in centimetres: three
                                                // sections that are on, each 3048 mm wide, give
                                                // 304.8 each, 914.4 in total.
                                                dWidth += ( section.Width.SourceValue / 10 ); // converting from mm to cm
                                            }
                                        }

                                        if ( null != spatialValue.Value )
                                        {
                                            // A yield value is loaded as pounds per second; a
                                            // missing value loads 0 and marks the site not
                                            // available.
                                            grainFlowSu.LoadValue( spatialValue.Value.SourceValue, UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomSecond );
                                        }
                                        else
                                        {
                                            grainFlowSu.LoadValue( 0, UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomSecond );
                                            mappableState = IMPS.FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }
                                    else if ( column.RepresentationDomainId.Equals( "vrHarvestMoisture" ) )
                                    {
                                        if ( null != spatialValue.Value )
                                        {
                                            // A moisture value is loaded as a percentage; a
                                            // missing value loads 0 and marks the site not
                                            // available.
                                            grainMoistureSu.LoadValue( spatialValue.Value.SourceValue, UOM.MPS_UOM_Units.uomPercent, UOM.MPS_UOM_Units.uomNone );
                                        }
                                        else
                                        {
                                            grainMoistureSu.LoadValue( 0, UOM.MPS_UOM_Units.uomPercent, UOM.MPS_UOM_Units.uomNone );
                                            mappableState = IMPS.FODM_MappableStates.mpsNotAvailable;
                                        }
                                    }
                                }
                                else if ( meter.MeasuredElement != null && meter.MeasuredElement.DTColumn != null && meter.MeasuredElement.DTSpatialColumn.Value != null )
                                {
                                    JohnDeere.EIC.SpatialTools.Interfaces.ISpatialValueDefinedType definedValue = (JohnDeere.EIC.SpatialTools.Interfaces.ISpatialValueDefinedType)meter.MeasuredElement.DTSpatialColumn.Value;

                                    if ( null != definedValue.Value )
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // For a shape time of 1970-01-02 00:00 this gives 86400 seconds.
                    TimeSpan timeSpan = taskRegion.SpatialLayer.Time.Subtract( epoch );

                    epochTime = timeSpan.TotalSeconds;

                    // Each shape is cast to a point shape; any other shape type throws, and the
                    // catch makes the block return false.
                    JohnDeere.EIC.SpatialTools.Interfaces.IPointShape pointShape = (JohnDeere.EIC.SpatialTools.Interfaces.IPointShape)taskRegion.SpatialLayer.CurrentShape;

                    dX = pointShape.X.TargetValue;
                    dY = pointShape.Y.TargetValue;
                    // The heading's target value is cast to short, which drops its fractional
                    // part.
                    sHeading = (short)taskRegion.SpatialLayer.Heading.Number.TargetValue;

                    // Each site is given a fixed duration of one second.
                    duration.LoadValue( 1, UOM.MPS_UOM_Units.uomSecond, UOM.MPS_UOM_Units.uomNone );
                    // Delta distance and elevation are loaded as metres, even though those values
                    // were created in inches and feet.
                    deltaDistance.LoadValue( taskRegion.SpatialLayer.DeltaDistance.Number.TargetValue, UOM.MPS_UOM_Units.uomMeter, UOM.MPS_UOM_Units.uomNone );
                    elevation.LoadValue( taskRegion.SpatialLayer.Elevation.Number.TargetValue, UOM.MPS_UOM_Units.uomMeter, UOM.MPS_UOM_Units.uomNone );
                    // The summed section width in centimetres is passed as the swath argument of
                    // AddFCDSite.
                    swathWidth.LoadValue( dWidth, UOM.MPS_UOM_Units.uomCentimeter, UOM.MPS_UOM_Units.uomNone );

                    // Not mappable takes precedence over the not-available state set by a missing
                    // value.
                    if ( !recordingState )
                        mappableState = IMPS.FODM_MappableStates.mpsNotMappable;

                    // One site is added per shape and Update is called after it, so every shape is
                    // written before the cursor moves to the next one.
                    regionLoader.AddFCDSite( dX, dY, epochTime, mappableState, recordingState, sHeading, duration, deltaDistance, swathWidth, elevation );

                    regionLoader.Update();
                }
                // The count is stored only when the block finishes without an exception, so the
                // next block continues the numbering from here.
                _shapesRead = recordCounter;
            }
            catch ( Exception ex )
            {
                Debug.WriteLine( ex.Message + "\n" + ex.StackTrace );
                rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Always registers the machine under the fixed ID "GS3Combine", taking its description
        /// from the setup machine's name, or "GS3 Combine" when that name is missing or blank.
        /// </summary>
        private IMPS.IfoMachine GetMachine( IMPS.IfoSummaryLoader loader, EIC.RCD.Setup.IMachine gsMachine )
        {
            string machID = "";
            string machDesc = "GS3 Combine";
            if ( gsMachine != null && gsMachine.Name.Trim().Length > 0 )
                machDesc = gsMachine.Name;

            IMPS.IfoMachine machine = null;

            machID = "GS3Combine";
            machine = loader.AddMachine( machID, machDesc, machDesc, true, null, _UOMFactory.GetUOM( UOM.MPS_UOM_Units.uomFoot, UOM.MPS_UOM_Units.uomNone ), 0, 0, -7, -12 );

            // When AddMachine returns a machine, the grain tank, separator and the two sensors are
            // added to it; otherwise the machine already in the summary under the same ID is
            // returned without adding them.
            if ( machine != null )
            {
                IMPS.IfoContainer container = loader.AddContainer( (IMPS.IfoContainerParent)machine, "/GrainTank", "GrainTank", "GrainTank", _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomNone ) );

                IMPS.IfoComponent sep = loader.AddComponent( (IMPS.IfoComponentParent)machine, "/Separator", "Separator", "Combine separator", _UOMFactory.GetUOM( UOM.MPS_UOM_Units.uomFoot, UOM.MPS_UOM_Units.uomNone ), 0, 0, -5, 0, IMPS.FODM_SourceModes.mpsProduct, IMPS.FODM_SourceModes.mpsProduct );
                // The grain-flow sensor is added before the moisture sensor and is tied to the
                // grain tank, and ReadHarvest relies on this order when it reads sensor uses 1 and
                // 2.
                IMPS.IfoSensor grainFlowSensor = loader.AddSensor( sep, "/GrainFlow", "Grain Flow", "Mass Flow Rate", "GrainFlow", _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomPound, UOM.MPS_UOM_Units.uomSecond ), false, true, null, container );
                IMPS.IfoSensor moistureSensor = loader.AddSensor( sep, "/GrainMoisture", "Moisture", "Moisture sensor", "GrainMoisture", _UOMFactory.GetUOMValue( UOM.MPS_UOM_Units.uomPercent, UOM.MPS_UOM_Units.uomNone ), false, true, null, null );

                return machine;
            }
            machine = loader.Summary.Machines[machID];
            return machine;
        }
        #region IfoFile

        /// <summary>
        /// The file-identity properties below return the values the base class holds for this file.
        /// </summary>
        public string Key
        {
            get
            {
                return _key;
            }
        }

        public string FullPath
        {
            get
            {
                return _fullPath;
            }
        }

        public string Folder
        {
            get
            {
                return _folder;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public string Extension
        {
            get
            {
                return _extension;
            }
        }

        /// <summary>
        /// Site coordinates are reported as not Cartesian, with the fixed projection code below.
        /// </summary>
        public bool Cartesian
        {
            get
            {
                return false;
            }
        }

        public string ProjectionCode
        {
            get
            {
                return "4326";
            }
        }

        /// <summary>
        /// ReadHarvest reads the Farm and Field entries of this collection directly, and reads the
        /// Task entry only after a null check.
        /// </summary>
        public IMPS.IfoProperties Properties
        {
            get
            {
                return _properties;
            }
        }

        /// <summary>
        /// Selected and Tag only store what the caller sets and are not used when the file is read.
        /// </summary>
        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;
            }
        }

        public object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

        #endregion
    }
}
