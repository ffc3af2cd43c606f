/*
 * Exposes the GS3 application import to COM as an IfoFODD, with fixed flags and names and folder
 * validation delegated to a GS3RCDAppImport. ReadFiles loops over the selected GS3RCDAppFile items
 * and works the same way as eicApp's. Its file-list layout adds a Profile column between Field and
 * Task. Progress in ReadFiles spans 100 units per selected file. The loop ends at the first failed
 * read, and EndProgress is still called afterwards.
 */
namespace TorraNor.FODDs.eicFOD {
using System;
using System.Runtime.InteropServices;
using TorraNor.COM.FODM;
using System.IO;

	public interface _eicGS3App
	{
	}

	[Serializable,
	ProgId("eicFOD.eicGS3App"),
	Guid("4752BA97-DDFE-4d21-9A5E-381566FD2140"),
	ClassInterface(ClassInterfaceType.AutoDispatch)]
	public class eicGS3App : IfoFODD, _eicGS3App
	{
		private GS3RCDAppImport _import;

		// General FOD properties
		private string	_name = "GS3 Application";
		private string	_version = "3.3.5.6";
		private string	_language = "EN";
		private string	_context = "Application";
		private string	_syncName = "GS3";
		private	bool	_multiSelect = true;
		private bool	_canAdvanced = true;
		private bool	_canSummarize = false;
		private bool	_canSelectProducts = false;
		private bool	_canSetSensors = false;

		public eicGS3App() {
			_import = new GS3RCDAppImport();
		}
		public string Name { 
			get { return _name; }
		}
		/// <summary>
		/// Returns the version of the executing assembly as built.
		/// </summary>
		public string Version { 
			get {
				System.Reflection.Assembly assy = System.Reflection.Assembly.GetExecutingAssembly();
				System.Reflection.AssemblyName asName = assy.GetName();
				System.Version ver = asName.Version;
                return ver.ToString();
			} 
		}
		public string Language { 
			get { return _language; }
			set { _language = value; }
		}
		public bool MultiSelect { 
			get { return _multiSelect; }
		}
		public bool CanSelectProducts { 
			get { return _canSelectProducts; }
		}
		public bool CanSetSensors { 
			get { return _canSetSensors; }
		}
		public bool CanAdvanced { 
			get { return _canAdvanced; }
		}
		public bool CanSummarize { 
			get { return _canSummarize; }
		}
		public string Context {
			get { return _context; }
			set { _context = value; }
		}
		public string SyncName {
			get { return _syncName; }
		}

		/// <summary>
		/// Adds the same seven device properties as eicApp and eight file columns, the extra one
		/// being Profile at width 120. Always returns true.
		/// </summary>
		public bool LoadDeviceProperties(IfoDeviceLoader loader) {
            loader.AddDeviceProperty("Commodity", "Commodity", "");
            loader.AddDeviceProperty("Grower", "Grower", "");
            loader.AddDeviceProperty("Farm", "Farm", "");
            loader.AddDeviceProperty("Field", "Field", "");
            loader.AddDeviceProperty("LicenseID", "LicenseID", "");
            loader.AddDeviceProperty("Task", "Task", "");
            loader.AddDeviceProperty("SerialNumber", "SerialNumber", "");

            loader.AddFilesProperty("Grower", "Grower", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Farm", "Farm", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Field", "Field", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Profile", "Profile", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Task", "Task", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Date", "Date", 80, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Size", "Size", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Season", "Season", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);	
			return true;
		}

		public bool ValidateFolder(IfoDeviceLoader loader, string folder, IfoCallBack callback) {
			return _import.ValidateFolder(loader, folder, callback);
		}

		public bool ReadFiles(IfoSummaryLoader loader, IfoFiles files, IfoCallBack callback) {

			int i = 0;
			int selectedCount = 0;
			// Counts selected items to size the progress range. Each item must be a GS3RCDAppFile,
			// or the cast in the foreach throws.
			foreach (GS3RCDAppFile file in files) {
				if (file.Selected)
					  selectedCount ++;
			}
			// For two selected files the range is 0 to 200; the first read starts at offset 0 and
			// the second at 100.
			if (callback != null)
				callback.StartProgress (FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, selectedCount * 100);
			
			Boolean bReturn = true;
			// Created once and passed to every file's Read.
			TorraNor.COM.UOM.ImpsUOMFactory uom = (TorraNor.COM.UOM.ImpsUOMFactory) Common.CreateObject ("mpsUOMEngine.mpsUOMFactory");
			
			foreach (GS3RCDAppFile file in files) { 
				if (file.Selected) {
					// Fixes the .fdl file that shares the data file's path and name before the
					// data file is read.
					Common.BrandSourceNodeFixUp(Path.ChangeExtension(file.FullPath,".fdl"));	
					// Casts the loader to IfoSummaryLoader3, which throws if the caller's loader
					// lacks that interface.
					bReturn = file.Read (uom, (IfoSummaryLoader3) loader, callback, i * 100);
					i++;
				}
				// Only a failed read of a selected file can set bReturn to false, and that value
				// is returned after progress ends.
				if (!bReturn) {
					break;
				}	
			}
			if (callback != null)
				callback.EndProgress();
			return bReturn;
		}
			   
		public bool ShowAdvanced() {
			// No advanced dialog box 
			return false;
		}
		public bool ShowSummary() {
			// No summarization ability
			return false;
		}
	}
}
