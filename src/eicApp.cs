/*
 * Exposes the eicApp import driver to COM through IfoFODD, with fixed capability flags and names,
 * a device and file-column layout, folder validation passed on to an RCDAppImport, and a read loop
 * over the selected files. ReadFiles shares one progress range across all files and gives each
 * selected file its own 100-unit slice. It stops at the first file whose Read returns false. The
 * private SectionMeter pairs a section with the element that meters it. Callback wraps an
 * IfoCallBack so that progress calls also work when no callback was supplied.
 */
namespace TorraNor.FODDs.eicFOD {
using System;
using System.Runtime.InteropServices;
using TorraNor.COM.FODM;
using System.IO;

	public interface _eicApp
	{
	}
	
	[ProgId("eicFOD.eicApp"),
	Serializable, 
	Guid("BA7BAA71-793B-4897-9B3B-0DA9F3AF6899"),
	ClassInterface(ClassInterfaceType.AutoDispatch)]
	public class eicApp : IfoFODD, _eicApp
	{
		// RCD Import class handles actual import
		private RCDAppImport _import;
		
		// General FOD properties
		private string	_name = "GS2 Application";
		private string	_version = "3.3.5.6";
		private string	_language = "EN";
		private string	_context = "Application";
		private string	_syncName = "GS2";
		private	bool	_multiSelect = true;
		private bool	_canAdvanced = true;
		private bool	_canSummarize = false;
		private bool	_canSelectProducts = false;
		private bool	_canSetSensors = false;

		public eicApp() {
			// The import object is created once per instance and serves every ValidateFolder call.
			_import = new RCDAppImport();
		}

		public string Name { 
			get { return _name; }
		}
		/// <summary>
		/// Reports the version of the executing assembly, so it follows whatever version the built
		/// assembly carries.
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
		/// Registers seven device properties and seven file-list columns, with widths from 70 to
		/// 120. Season is the only right-aligned column. Always returns true.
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

			// Counts the selected files already read, and sets the progress offset handed to the
			// next one.
			int i = 0;
			int selectedCount = 0;
			// A first pass counts selected files to size the progress range. Every item is cast to
			// RCDAppFile, so an item of another type throws InvalidCastException.
			foreach (RCDAppFile file in files) {
				if (file.Selected)
					  selectedCount ++;
			}
			// The range is 0 to selectedCount*100. With three selected files it runs from 0 to
			// 300, and the files start at 0, 100 and 200. With no selection the range is 0 to 0
			// and no file is read.
			if (callback != null)
				callback.StartProgress (FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, selectedCount * 100);
			
			Boolean bReturn = true;
			// One unit-of-measure factory is created per ReadFiles call and shared by every file
			// read.
			TorraNor.COM.UOM.ImpsUOMFactory uom = (TorraNor.COM.UOM.ImpsUOMFactory) Common.CreateObject ("mpsUOMEngine.mpsUOMFactory");
			
			foreach (RCDAppFile file in files) { 
				if (file.Selected) {
					// The .fdl file at the same path, with only the extension swapped, goes
					// through BrandSourceNodeFixUp before the data file itself is read.
					Common.BrandSourceNodeFixUp(Path.ChangeExtension(file.FullPath,".fdl"));	
					// The loader must also implement IfoSummaryLoader3, because the explicit cast
					// throws otherwise.
					bReturn = file.Read (uom, (IfoSummaryLoader3) loader, callback, i * 100);
					i++;
				}
				// bReturn changes only on selected files, so unselected ones never stop the loop.
				// After a failed read the remaining files are skipped, but EndProgress still runs.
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

	#region << Private Classes >>
	
	// Redefines a section of the frame with the meter that is supposed to monitor that section
	class SectionMeter
	{
		public JohnDeere.EIC.Models.RCD.Log.ISection Section = null;
		public JohnDeere.EIC.Models.RCD.Log.IEquipmentElement Element = null;

		public SectionMeter(JohnDeere.EIC.Models.RCD.Log.ISection section, JohnDeere.EIC.Models.RCD.Log.IEquipmentElement element)
		{
			Section = section;
			Element = element;
		}
	}

	/// <summary>
	/// Callback class encapsulates progress
	/// </summary>
	class Callback : IfoCallBack
	{
		// Callback object reference
		IfoCallBack _callback = null;
		/// <summary>
		/// Running total that both Increment overloads add to. Calling Progress(double) directly
		/// posts a value without changing it.
		/// </summary>
		double _progress = 0d; 
		
		/// <summary>
		/// Constructor grabs callback object.
		/// </summary>
		public Callback(IfoCallBack callback)
		{
			_callback = callback;
		}

		/// <summary>
		/// Posts progress by incrementing by 1.
		/// </summary>
		public bool  Increment()
		{
			// Adds one to the running total and posts the new total. For example, after
			// Increment(2.5) a call here posts 3.5.
			_progress++;
			return Progress(_progress);
		}

		/// <summary>
		/// POsts progress by incrementing by specified value.
		/// </summary>
		public bool  Increment(double increment)
		{
			_progress += increment;
			return Progress(_progress);
		}

		
		/// <summary>
		/// Terminates progress.
		/// </summary>
		public void EndProgress()
		{
			if(_callback != null)
			{
				_callback.EndProgress();
			}
		}

		/// <summary>
		/// Current progress.
		/// </summary>
		public bool Progress(Double dValue)
		{
			// With no wrapped callback it reports true; otherwise it returns the wrapped
			// callback's answer.
			if(_callback != null)
			{
				return _callback.Progress(dValue);
			}
			else
			{
				return true;
			}
		}
		/// <summary>
		/// Forwards the range unchanged. _progress is not reset, so a reused Callback keeps
		/// counting from its previous total.
		/// </summary>
		public void StartProgress(FODM_ProgressTypes eType, Double dMin, Double dMax)
		{
			if(_callback != null)
			{
				_callback.StartProgress(eType, dMin, dMax);
			}
		}
	}	
	#endregion
}
