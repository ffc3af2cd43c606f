/*
 * Imports log data from a card folder through a single-profile factory opened on its RCD
 * subfolder. ValidateFolder turns each log stream into an RCDForageFile and adds the valid ones to
 * the device list. ReadFiles then reads the selected files into the summary loader with one shared
 * unit factory. Settings are kept as strings in a NameValueCollection that the constructor fills
 * with defaults and then overwrites from a per-user registry key. That key is separate from the
 * GS3 import's, and the collection is passed to every file created. Unlike GS3RCDGrainImport, the
 * scan has no profile loop and no per-stream error handling.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using TorraNor.COM.FODM;
using TorraNor.COM.UOM;

using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.ModelsImpl;
using JohnDeere.EIC.ModelsImpl.Factories;

namespace TorraNor.FODDs.eicFOD
{
	internal class RCDForageImport : IRCDHarvestImport
	{
		/// <summary>
		/// Same host identity value as in GS3RCDGrainImport, passed to the factory's Create call.
		/// </summary>
		private static readonly Guid _hostID = new Guid( "{571C785D-7703-4d9f-97DC-229F4C48B4F5}" );

		/// <summary>
		/// Settings as strings, filled by CreateParameters and then ReadParameters, and shared with
		/// every RCDForageFile created.
		/// </summary>
		private NameValueCollection		_parameters		= null;
		/// <summary>
		/// Holds the log streams of the most recently scanned folder.
		/// </summary>
		private IList<IRcdStream>		_streams		= null;

		public RCDForageImport()
		{
			try
			{
				Assembly	assembly	= Assembly.GetExecutingAssembly();
				string		modulePath	= Path.GetDirectoryName( assembly.Location );

				// Sets the current directory for the whole process to this assembly's folder, so
				// relative paths resolve there afterwards.
				if ( Directory.Exists( modulePath ) )
					Environment.CurrentDirectory = modulePath;

				// ReadParameters sets values in the collection created here, so CreateParameters
				// has to run first.
				CreateParameters();
				ReadParameters();
			}
			catch ( Exception e )
			{
				// If the registry read fails partway, settings not yet read keep their hard-coded
				// defaults.
				Debug.WriteLine( e.Message );
			}
		}

		private string				_providerName	= "GreenStar 2";

		private void GetAvailableProviders()
		{
			string sProvider		= "";
			NameValueCollection nvcParameters = null;
		}

		#region IRCDHarvestImport Members

		public NameValueCollection Parameters
		{
			get	{	return _parameters;	}
		}

		//create the Parameters collection
		private void CreateParameters()
		{
			// The defaults match ReadParameters' fallbacks, so an absent registry value yields the
			// same setting.
			_parameters = new NameValueCollection();

			//set up the default (hard-coded) settings here
			_parameters.Add( "UseStatusTransitionFilter", "false" );
			_parameters.Add( "StatusOnTransitionDelay", "4" );
			_parameters.Add( "StatusOffTransitionDelay", "4" );

			_parameters.Add( "OverrideYieldDelay", "14" );
			_parameters.Add( "OverrideMoistureDelay", "14" );

			_parameters.Add( "MergeRegions", "true" );
			_parameters.Add( "IgnoreLoads", "true" );
		}
		
		public void ReadParameters()
		{
			//This case for reading parameters is from the current registry key
			Microsoft.Win32.RegistryKey regKey		= Microsoft.Win32.Registry.CurrentUser.CreateSubKey( @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport" );

			// The key differs from the GS3 import's only in its GS2 segment, so the two imports
			// keep separate settings. CreateSubKey opens the key for writing and creates it if
			// absent.
			_parameters.Set( "UseStatusTransitionFilter",
				regKey.GetValue( "UseStatusTransitionFilter", "false" ).ToString() );
			_parameters.Set( "StatusOnTransitionDelay",
				regKey.GetValue( "StatusOnTransitionDelay", "4" ).ToString() );
			_parameters.Set( "StatusOffTransitionDelay",
				regKey.GetValue( "StatusOffTransitionDelay", "4" ).ToString() );
				
			_parameters.Set( "OverrideYieldDelay",
				regKey.GetValue( "OverrideYieldDelay", "14" ).ToString() );
			_parameters.Set( "OverrideMoistureDelay",
				regKey.GetValue( "OverrideMoistureDelay", "14" ).ToString() );

			_parameters.Set( "MergeRegions",
				regKey.GetValue( "MergeRegions", "true" ).ToString() );
			_parameters.Set( "IgnoreLoads",
				regKey.GetValue( "IgnoreLoads", "true" ).ToString() );

			regKey.Close();
		}

		public void SaveParameters()
		{
			// Writes all seven settings back as strings to the key ReadParameters reads.
			Microsoft.Win32.RegistryKey regKey		= Microsoft.Win32.Registry.CurrentUser.CreateSubKey( @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport" );
			regKey.SetValue( "UseStatusTransitionFilter", _parameters.Get( "UseStatusTransitionFilter" ) );
			regKey.SetValue( "StatusOnTransitionDelay", _parameters.Get( "StatusOnTransitionDelay" ) );
			regKey.SetValue( "StatusOffTransitionDelay", _parameters.Get( "StatusOffTransitionDelay" ) );

			regKey.SetValue( "OverrideYieldDelay", _parameters.Get( "OverrideYieldDelay" ) );
			regKey.SetValue( "OverrideMoistureDelay", _parameters.Get( "OverrideMoistureDelay" ) );

			regKey.SetValue( "MergeRegions", _parameters.Get( "MergeRegions" ) );
			regKey.SetValue( "IgnoreLoads", _parameters.Get( "IgnoreLoads" ) );
			
			regKey.Close();
		}

		public bool LoadDeviceProperties( IfoDeviceLoader loader )
		{
			//---  Device Properties   ---
			loader.AddDeviceProperty( "SerialNumber", "SerialNumber", "" );
			loader.AddDeviceProperty( "Commodity", "Commodity", "" );
			loader.AddDeviceProperty( "Grower", "Grower", "" );
			loader.AddDeviceProperty( "Farm", "Farm", "" );
			loader.AddDeviceProperty( "Field", "Field", "" );
			loader.AddDeviceProperty( "Variety", "Variety", "" );
			loader.AddDeviceProperty( "GrainCalibration", "GrainCalibration", "" );
			loader.AddDeviceProperty( "MoistureCalibration", "MoistureCalibration", "" );
			loader.AddDeviceProperty( "Load", "Load", "" );
			loader.AddDeviceProperty( "LoadNumber", "LoadNumber", "" );
			loader.AddDeviceProperty( "LoadVar", "LoadVar", "" );
			loader.AddDeviceProperty( "Filename", "Filename", "" );
			// There are no Profile or Season device properties here, though the file list below
			// still has a Season column.
			loader.AddDeviceProperty( "Destination", "Destination", "" );

			//---  File Properties   ---
			//---  Add all properties which you want included in the files list view
			//---  Columns will appear in the order determined here.
			loader.AddFilesProperty( "Grower", "Grower", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Farm", "Farm", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Field", "Field", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Task", "Task", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Date", "Date", 80, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Size", "Size", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true );
			// Season is the last column here; Grower is 120 wide, against 100 in the GS3 import.
			loader.AddFilesProperty( "Season", "Season", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true );

			return true;
		}
		
		/// <summary>
		/// Returns false when the scan fails. Errors are written to debug output, and files added
		/// before an error stay in the device list.
		/// </summary>
		public bool ValidateFolder( IfoDeviceLoader loader, string folder, IfoCallBack callback )
		{
			try
			{
				// RCD is appended to the chosen folder with a backslash, so the caller passes the
				// card's root folder.
				RcdModelFactory rcdModelFactory = GS2ModelFactory.Create( folder + @"\RCD", _hostID );
				
				// One card model per folder, with no profile selection.
				RcdCardModel model = rcdModelFactory.CreateCardModel();
				_streams = model.GetStreams( TargetStreamType.Log );

				if ( _streams != null )
				{
					if ( callback != null ) callback.StartProgress( FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, _streams.Count );

					double nIter = 0;

					foreach ( ILogStream iRcdStream in _streams )
					{
						nIter++;
						
						// Cancelling breaks out of the loop but still reaches EndProgress and
						// returns true, so files already added stay listed.
						if ( ( callback != null ) && !callback.Progress( nIter ) )
							break;

						// An exception from one stream goes to the outer catch, which ends the
						// whole scan with false; later streams are not examined.
						RCDForageFile	eicFODFile	= new RCDForageFile( iRcdStream, _parameters );

						// Files reporting themselves invalid are skipped without a message.
						if ( eicFODFile.IsValid )
							loader.Device.Files.Add( eicFODFile );
					}

					if ( callback != null ) callback.EndProgress();
				}
			}
			catch( Exception e )
			{
				Debug.WriteLine( e.Message );
				return false;
			}

			return true;
		}
		
		public bool ReadFiles( IfoSummaryLoader loader, IfoFiles files, IfoCallBack callback )
		{
			int		nFile		= 0;
			int		nFiles		= 0;
			
			// Every entry in files must be an RCDForageFile, because the foreach casts each one.
			// Counting the selected ones first sizes the progress range.
			foreach ( RCDForageFile eicFODFile in files )
			{
				if ( eicFODFile.Selected ) nFiles++;
			}

			// Each selected file gets 100 units: 4 selected files give a range of 0 to 400, and
			// file n starts at n*100.
			if ( callback != null ) callback.StartProgress( FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, nFiles * 100 );

			bool				isOK		= true;

			// Created once per call and shared by all files; if the ProgID resolves to no type,
			// the exception leaves ReadFiles.
			ImpsUOMFactory		uomFactory	= (ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
			

			foreach ( RCDForageFile eicFODFile in files )
			{
				if ( eicFODFile.Selected )
				{
					// The loader must also implement IfoSummaryLoader3, or this cast throws.
					isOK = eicFODFile.Read( uomFactory, (IfoSummaryLoader3)loader, callback, nFile * 100 );
					nFile++;
				}

				// The first failing file ends the loop, so later selected files are not read, and
				// false is returned after progress ends.
				if ( !isOK ) break;
			}

			if ( callback != null ) callback.EndProgress();

			return isOK;
		}

		#endregion
	}
}
