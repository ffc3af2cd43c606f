/*
 * Imports log data from a card folder whose factory can hold several profiles. ValidateFolder
 * turns each log stream of each profile into a GS3RCDGrainFile and adds the valid ones to the
 * device list. ReadFiles later reads the selected files into the summary loader, using one shared
 * unit factory. Settings are kept as strings in a NameValueCollection that the constructor fills
 * with defaults and then overwrites from a per-user registry key. That same collection is passed
 * to every file created during a scan.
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
	internal class GS3RCDGrainImport : IRCDHarvestImport
	{
		/// <summary>
		/// Passed to the factory's Create call as the host identity; the forage import uses the
		/// same value.
		/// </summary>
		private static readonly Guid _hostID = new Guid( "{571C785D-7703-4d9f-97DC-229F4C48B4F5}" );

		/// <summary>
		/// Every setting is held as a string; the keys and defaults come from CreateParameters and
		/// ReadParameters.
		/// </summary>
		private NameValueCollection		_parameters		= null;
		/// <summary>
		/// Replaced for each profile during ValidateFolder, so after a scan it holds only the last
		/// profile's log streams.
		/// </summary>
		private IList<IRcdStream>		_streams		= null;

		public GS3RCDGrainImport()
		{
			try
			{
				Assembly	assembly	= Assembly.GetExecutingAssembly();
				string		modulePath	= Path.GetDirectoryName( assembly.Location );

				// This changes the current directory for the whole process, so relative paths
				// resolve against this assembly's folder from then on.
				if ( Directory.Exists( modulePath ) )
					Environment.CurrentDirectory = modulePath;

				// ReadParameters writes into the collection CreateParameters builds, so this order
				// is required.
				CreateParameters();
				ReadParameters();
			}
			catch ( Exception e )
			{
				// If the registry read fails partway, settings not yet read keep their defaults.
				Debug.WriteLine( e.Message );
			}
		}

		private string				_providerName	= "GreenStar 3";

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
			// Replaced right after by ReadParameters, whose fallbacks are these same defaults.
			_parameters = new NameValueCollection();

			//set up the default (hard-coded) settings here
			_parameters.Add( "UseStatusTransitionFilter", "false" );
			// Delays and flags are stored as text, for example "4" and "false", and nothing here
			// checks that they parse.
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
			Microsoft.Win32.RegistryKey regKey		= Microsoft.Win32.Registry.CurrentUser.CreateSubKey( @"Software\VB And VBA Program Settings\FODM\TorraNorGS3\GrainImport" );

			// CreateSubKey opens the key for writing and creates it if absent. Each value falls
			// back to the same default as CreateParameters, and ToString turns a numeric registry
			// value into text, so a DWORD 6 becomes "6".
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
			// Writes the same seven names ReadParameters reads, as string values, to the same key.
			Microsoft.Win32.RegistryKey regKey		= Microsoft.Win32.Registry.CurrentUser.CreateSubKey( @"Software\VB And VBA Program Settings\FODM\TorraNorGS3\GrainImport" );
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
			loader.AddDeviceProperty( "Destination", "Destination", "" );
			// Profile is listed here and not in the forage import, since each file in this scan is
			// tagged with the profile it came from.
			loader.AddDeviceProperty( "Profile", "Profile", "" );
			loader.AddDeviceProperty( "Season", "Season", "" );

			//---  File Properties   ---
			//---  Add all properties which you want included in the files list view
			//---  Columns will appear in the order determined here.
			loader.AddFilesProperty( "Grower", "Grower", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Farm", "Farm", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Field", "Field", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Task", "Task", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Date", "Date", 80, FODM_ColumnAlignments.fodmALIGN_LEFT, true );
			loader.AddFilesProperty( "Size", "Size", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true );
			loader.AddFilesProperty( "Season", "Season", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true );
			loader.AddFilesProperty( "Profile", "Profile", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true );

			// Returns true on every call; nothing here reports failure.
			return true;
		}

		/// <summary>
		/// The folder goes to the factory as given, with no RCD subfolder appended. An error reaches
		/// debug output and makes the result false.
		/// </summary>
		public bool ValidateFolder( IfoDeviceLoader loader, string folder, IfoCallBack callback )
		{
			try
			{
				// One factory covers every profile in the folder; the folder goes to the factory
				// as given, with no subfolder appended.
				GS3ModelFactory rcdModelFactory = GS3ModelFactory.Create( folder, _hostID, true, false );

				foreach ( string profile in rcdModelFactory.AvailableProfiles )
				{
					// The profile must be selected before CreateCardModel, since the model is
					// built from whichever profile is current.
					rcdModelFactory.SelectProfile( profile );

					RcdCardModel model = rcdModelFactory.CreateCardModel();
					_streams = model.GetStreams( TargetStreamType.Log );

					if ( _streams != null )
					{
						// Progress restarts for each profile with that profile's stream count as
						// its maximum; three profiles of 10 streams give three runs from 1 to 10.
						if ( callback != null ) callback.StartProgress( FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, _streams.Count );

						double nIter = 0;

						foreach ( ILogStream iRcdStream in _streams )
						{
							nIter++;
						
							// Cancelling ends the scan of every profile, keeping the files already
							// listed.
							if ( ( callback != null ) && !callback.Progress( nIter ) )
							{
								callback.EndProgress();
								return true;
							}

							try
							{
								// Streams were requested as Log type, and this check skips any
								// that are not.
								if ( iRcdStream.Type == TargetStreamType.Log )
								{
									// Each file gets the shared parameter collection and its
									// profile name. Files reporting themselves invalid are dropped
									// without a message.
									GS3RCDGrainFile	eicFODFile	= new GS3RCDGrainFile( iRcdStream, _parameters, profile );

									if ( eicFODFile.IsValid )
										loader.Device.Files.Add( eicFODFile );
								}
							}
							catch( Exception e )
							{
								// A failure on one stream is logged and the scan moves on to the
								// next stream.
								Debug.WriteLine( "Failed File:  " + iRcdStream.Name.ToString() + "  " + e.Message );
							}
						}

						if ( callback != null ) callback.EndProgress();
					}
				}
			}
			catch( Exception e )
			{
				// A factory or model error ends the scan with false, but files already added stay
				// in the device list.
				Debug.WriteLine( e.Message );
				return false;
			}

			return true;
		}
		
		public bool ReadFiles( IfoSummaryLoader loader, IfoFiles files, IfoCallBack callback )
		{
			int		nFile		= 0;
			int		nFiles		= 0;
			
			// Every entry in files must be a GS3RCDGrainFile, because the foreach casts each one.
			foreach ( GS3RCDGrainFile eicFODFile in files )
			{
				if ( eicFODFile.Selected ) nFiles++;
			}

			// Each selected file gets a band of 100 progress units. For example, 3 selected files
			// give a range of 0 to 300, and the second file starts at 100.
			if ( callback != null ) callback.StartProgress( FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, nFiles * 100 );

			bool				isOK		= true;

			// Created once per call and shared by all files; if the ProgID resolves to no type,
			// the exception leaves ReadFiles.
			ImpsUOMFactory		uomFactory	= (ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
			

			foreach ( GS3RCDGrainFile eicFODFile in files )
			{
				if ( eicFODFile.Selected )
				{
					// The loader must also implement IfoSummaryLoader3, or this cast throws.
					isOK = eicFODFile.Read( uomFactory, (IfoSummaryLoader3)loader, callback, nFile * 100 );
					nFile++;
				}

				// The first file that reports failure stops the loop; later selected files are not
				// read, and false is returned after progress ends.
				if ( !isOK ) break;
			}

			if ( callback != null ) callback.EndProgress();

			return isOK;
		}

		#endregion
	}
}
