/*
 * Exposes a GS3 harvest import to COM as an IfoFODD whose behaviour depends on Context. Setting
 * Context picks a grain, cotton or forage import object. Device properties, folder validation and
 * file reading are all passed on to that object. ShowAdvanced opens the harvest parameter dialog
 * over the import's parameter collection and saves the parameters only when the dialog ends with
 * OK.
 */
namespace TorraNor.FODDs.eicFOD {
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorraNor.COM.FODM;
using System.Reflection;

	public interface _eicGS3Yield
	{
	}

	[Serializable,
	ProgId("eicFOD.eicGS3Yield"),
	Guid("C16E4A2D-2CC1-433f-B2EC-6D622CBEC9D7"),
	ClassInterface(ClassInterfaceType.AutoDispatch)]
	public class eicGS3Yield : IfoFODD, _eicGS3Yield
	{
		private IRCDHarvestImport _import;

		// General FOD properties
		private string	_name = "GS3 Yield";
		private string	_version = "3.3.5.6";
		private string	_language = "EN";
		private string	_context = "Grain";
		private string	_syncName = "GS3";
		private	bool	_multiSelect = true;
		private bool	_canAdvanced = true;
		private bool	_canSummarize = false;
		private bool	_canSelectProducts= false;
		private bool	_canSetSensors = false;

		public eicGS3Yield() {
			// Goes through the Context setter rather than the field, so that a grain import object
			// exists before any other member is used.
			Context = "Grain";
		}

		public string Name { 
			get { return _name; }
		}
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
			set { 
				_context = value;
				// Matching ignores case, and an empty context selects grain. A value matching none
				// of the three names keeps the previous import object. A null value throws
				// NullReferenceException at Equals.
				if (_context.Equals ("Grain", StringComparison.OrdinalIgnoreCase) || _context.Length == 0)
				   _import = new GS3RCDGrainImport();
				else if (_context.Equals ("Cotton", StringComparison.OrdinalIgnoreCase)) {
					Console.Write ("Cotton Harvest File");
					_import = new GS3RCDCottonImport();
				}
				else if (_context.Equals ("Forage", StringComparison.OrdinalIgnoreCase)) {
					Console.Write ("Forage Harvest File");
					_import = new GS3RCDForageImport();
				}
			}
			}
		public string SyncName {
			get { return _syncName; }
		}

		public bool LoadDeviceProperties(IfoDeviceLoader loader) {
			return _import.LoadDeviceProperties(loader);
		}
		public bool ValidateFolder(IfoDeviceLoader loader, string folder, IfoCallBack callback) {
			return _import.ValidateFolder(loader, folder, callback);
		}
		public bool ReadFiles(IfoSummaryLoader loader, IfoFiles files, IfoCallBack callback) {
			return _import.ReadFiles (loader, files, callback);
		}
		/// <summary>
		/// The dialog writes the edited values straight into _import.Parameters when OK is clicked,
		/// so SaveParameters below persists them. On Cancel the collection is left as it was.
		/// </summary>
		public bool ShowAdvanced() {
			// Get parameters control window
			frmGrainHarvestParameters frm = new frmGrainHarvestParameters(_import.Parameters);
			// And display it.
			frm.TopMost = true;
			// Blocks until the user closes the dialog. The form can be disposed before the result
			// is checked because only the DialogResult value is used afterwards.
			DialogResult result = frm.ShowDialog ();
			frm.Visible = false;
			frm.Refresh ();
			frm.Dispose ();

			if (result == DialogResult.OK) {
				_import.SaveParameters();
				return true;
			}
			else {
				return false;		// Import was cancelled
			}
		}
		public bool ShowSummary() {
			// No summary capability
			return false;
		}
	}
}
