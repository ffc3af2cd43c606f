/*
 * Imports forage harvest logs from a GreenStar 3 data folder into the host's device and summary
 * loaders. Settings are kept in a name-value collection. The constructor fills it with defaults
 * and then overlays values from a per-user registry key, and SaveParameters writes them back to
 * that same key. LoadDeviceProperties declares the device fields and file-list columns.
 * ValidateFolder walks the folder's profiles and adds each valid log stream as a GS3RCDForageFile,
 * and ReadFiles then reads the selected files with one shared unit factory and one progress range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using Microsoft.Win32;

using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.Models.RCD.Log;

namespace TorraNor.FODDs.eicFOD
{
	internal class GS3RCDForageImport : IRCDHarvestImport
	{
		#region Variables
		/// <summary>
		/// Fixed identifier passed to GS3ModelFactory.Create on every folder scan.
		/// </summary>
		private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
		/// <summary>
		/// The same collection object is passed to each GS3RCDForageFile built in ValidateFolder,
		/// and it is returned as-is by Parameters.
		/// </summary>
		private NameValueCollection _parameters = null;
		/// <summary>
		/// Holds the log streams of the profile scanned last, because ValidateFolder overwrites it
		/// for each profile.
		/// </summary>
		private IList<IRcdStream> _streams = null;
		private string _providerName = "GreenStar 3";
		#endregion    

		#region Constructors
		public GS3RCDForageImport()
		{
			// Sets the working directory to the assembly's folder before settings are loaded, so
			// relative paths then resolve against that folder. Any exception is only written to
			// debug output, so construction still succeeds, keeping whatever settings were set
			// before the failure.
			try
			{
				Assembly selfAssembly = Assembly.GetExecutingAssembly();
				string directoryName = Path.GetDirectoryName(selfAssembly.Location);

				if (Directory.Exists(directoryName))
				{
					Environment.CurrentDirectory = directoryName;
				}
				// Order matters here: CreateParameters must build the collection first, because
				// ReadParameters only calls Set on it and would fail on a null collection.
				CreateParameters();
				ReadParameters();
			}
			catch (Exception RCDException)
			{
				Debug.WriteLine(RCDException.Message);
			}
		}


		#endregion

		#region Private Methods

		/// <summary>
		/// Retrieves information about the Providers that are available on the system.
		/// </summary>
		private void GetAvailableProviders()
		{
			string exceptionMessage = "";
			NameValueCollection fileNameProvider = null;

		}

		#endregion

		/// <summary>
		/// Parameters
		/// </summary>
		public NameValueCollection Parameters
		{
			get
			{
				return _parameters;
			}
		}
		/// <summary>
		/// Builds a fresh collection of defaults in which every value is a string, with flags as
		/// "true" or "false" and delays as whole numbers written as text.
		/// </summary>
		private void CreateParameters()
		{
			_parameters = new NameValueCollection();
			_parameters.Add("UseStatusTransitionFilter", "false");
			_parameters.Add("StatusOnTransitionDelay", "4");
			_parameters.Add("StatusOffTransitionDelay", "4");
			_parameters.Add("OverrideYieldDelay", "14");
			_parameters.Add("OverrideMoistureDelay", "14");
			_parameters.Add("MergeRegions", "true");
            _parameters.Add("IgnoreLoads", "true");
		}

		public void ReadParameters()
		{
			// CreateSubKey opens the key, or creates it if it is missing. Each registry default is
			// the value set in CreateParameters.
			RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS3\ForageImport");
			// Each value is converted to text with ToString, so a registry value of another type,
			// such as a DWORD 4, becomes "4". Set replaces the default rather than adding a second
			// value under the same name.
			_parameters.Set("UseStatusTransitionFilter", key.GetValue("UseStatusTransitionFilter", "false").ToString());
			_parameters.Set("StatusOnTransitionDelay", key.GetValue("StatusOnTransitionDelay", "4").ToString());
			_parameters.Set("StatusOffTransitionDelay", key.GetValue("StatusOffTransitionDelay", "4").ToString());
			_parameters.Set("OverrideYieldDelay", key.GetValue("OverrideYieldDelay", "14").ToString());
			_parameters.Set("OverrideMoistureDelay", key.GetValue("OverrideMoistureDelay", "14").ToString());
			_parameters.Set("MergeRegions", key.GetValue("MergeRegions", "true").ToString());
            _parameters.Set("IgnoreLoads", key.GetValue("IgnoreLoads", "true").ToString());
			key.Close();
		}

		public void SaveParameters()
		{
			// Writes to the same key that ReadParameters reads, so the saved values replace the
			// defaults the next time ReadParameters runs.
			RegistryKey writer = Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS3\ForageImport");
			writer.SetValue("UseStatusTransitionFilter", _parameters.Get("UseStatusTransitionFilter"));
			writer.SetValue("StatusOnTransitionDelay", _parameters.Get("StatusOnTransitionDelay"));
			writer.SetValue("StatusOffTransitionDelay", _parameters.Get("StatusOffTransitionDelay"));
			writer.SetValue("OverrideYieldDelay", _parameters.Get("OverrideYieldDelay"));
			writer.SetValue("OverrideMoistureDelay", _parameters.Get("OverrideMoistureDelay"));
			writer.SetValue("MergeRegions", _parameters.Get("MergeRegions"));
            writer.SetValue("IgnoreLoads", _parameters.Get("IgnoreLoads"));
			writer.Close();
		}

		//********************************************************************************
		//Method Used to Load the Device Properties
		//********************************************************************************
		public bool LoadDeviceProperties(IfoDeviceLoader loader)
		//********************************************************************************
		{
			loader.AddDeviceProperty("SerialNumber", "SerialNumber", "");
			loader.AddDeviceProperty("Commodity", "Commodity", "");
			loader.AddDeviceProperty("Grower", "Grower", "");
			loader.AddDeviceProperty("Farm", "Farm", "");
			loader.AddDeviceProperty("Field", "Field", "");
			loader.AddDeviceProperty("Variety", "Variety", "");
			loader.AddDeviceProperty("GrainCalibration", "GrainCalibration", "");
			loader.AddDeviceProperty("MoistureCalibration", "MoistureCalibration", "");
			loader.AddDeviceProperty("Load", "Load", "");
			loader.AddDeviceProperty("LoadNumber", "LoadNumber", "");
			loader.AddDeviceProperty("LoadVar", "LoadVar", "");
			loader.AddDeviceProperty("Filename", "Filename", "");
			loader.AddDeviceProperty("Destination", "Destination", "");
			loader.AddDeviceProperty("Profile", "Profile", "");																

			// Text columns align left, while Size, Season and Profile align right.
			loader.AddFilesProperty("Grower", "Grower", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
			loader.AddFilesProperty("Farm", "Farm", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
			loader.AddFilesProperty("Field", "Field", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
			loader.AddFilesProperty("Task", "Task", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
			loader.AddFilesProperty("Date", "Date", 80, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
			loader.AddFilesProperty("Size", "Size", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);
			loader.AddFilesProperty("Season", "Season", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);
			loader.AddFilesProperty("Profile", "Profile", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);

			// Always reports success, since no result from the registration calls is checked.
			return true;
		}

		//********************************************************************************
		//Method Used to Validate the Folder for Files
		//********************************************************************************
		public bool ValidateFolder(IfoDeviceLoader loader, string folder, IfoCallBack callback)
		//********************************************************************************
		{

			try
			{
				// One factory is created per folder. Each profile is selected before
				// CreateCardModel is called, so each card model comes from the profile just
				// selected.
				GS3ModelFactory factory = GS3ModelFactory.Create(folder, _hostID, true, false);

				foreach(string profileName in factory.AvailableProfiles)
				{
					factory.SelectProfile(profileName);
					RcdCardModel card = factory.CreateCardModel();

					// Only log-type streams are requested, and the result replaces _streams.
					_streams = card.GetStreams(JohnDeere.EIC.Models.RCD.Enums.TargetStreamType.Log);

					if (_streams != null)
					{
						// Progress runs from 0 to the stream count, and index advances by one per
						// stream. A false return from Progress stops scanning every profile,
						// keeping the files already listed.
						if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, _streams.Count );

						double index = 0;
						foreach (ILogStream stream in _streams)
						{
							index++;

							if (callback != null && !callback.Progress(index))
							{
								callback.EndProgress();
								return true;
							}

							// Each stream gets its own file object that carries the shared
							// parameters and the profile name. Invalid files are dropped silently,
							// so a profile can contribute no files at all.
							GS3RCDForageFile file = new GS3RCDForageFile(stream, _parameters, profileName);

							if (file.IsValid)
								loader.Device.Files.Add(file);
						}

						// Each profile starts and ends its own progress range, so the progress
						// restarts at 0 for every profile that has streams.
						if (callback != null) callback.EndProgress();
					}
				}
			}
			catch(Exception rcdex)
			{							
				// Any error ends the scan with whatever files were already added, and the method
				// returns false.
				Debug.WriteLine(rcdex.Message);
				return false;
			}

			return true;
		}

		//********************************************************************************
		//Method Used to Read Files
		//********************************************************************************
		public bool ReadFiles(IfoSummaryLoader loader, IfoFiles files, IfoCallBack callback)
		//********************************************************************************
		{
			// index counts only selected files, so it matches the slot each file gets in the
			// progress range.
			int index = 0;
			int total = 0;

			// This first pass counts the selected files to size the progress range. With none
			// selected, the range is 0 to 0 and no file is read.
			foreach(GS3RCDForageFile file in files)
				if (file.Selected) total++;

			// Each selected file owns 100 units of progress starting at index*100. With three
			// files selected, the second one reads from offset 100 within a range of 0 to 300.
			if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, total*100 );

			// A single unit-of-measure factory, created from its registered name, is shared by
			// every file that is read.
			ImpsUOMFactory uomFactory = (ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");

			bool valid = true;
			foreach (GS3RCDForageFile file in files)
			{
				if(file.Selected)
				{
					// The cast requires the host to pass a loader that implements
					// IfoSummaryLoader3; otherwise it throws.
					valid = file.Read(uomFactory, (IfoSummaryLoader3)loader, callback, index*100);

					index++;
				}

				// The check runs after every file, selected or not, and stops at the first failed
				// read, leaving later files unread. valid stays true when nothing is selected.
				if(valid == false)
				{
					break;
				}
			}

			if (callback != null) callback.EndProgress();

			return valid;
		}
	}
}
