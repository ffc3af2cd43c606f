/*
 * eicYield is the COM-visible entry point that chooses a harvest import by context and forwards
 * device, folder and file calls to it. The constructor sets Context to "Grain", so an import
 * exists before any forwarded call.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorraNor.COM.FODM;

namespace TorraNor.FODDs.eicFOD {
	public interface _eicYield {
	}

	[Serializable]
	[GuidAttribute("8E74B373-835A-45A0-B0F7-DD08B36B7931"),
	ProgId("eicFOD.eicYield"),
	System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.AutoDispatch)]
	public class eicYield : IfoFODD, _eicYield {
		/// <summary>
		/// Replaced each time Context is set to a known value.
		/// </summary>
		private IRCDHarvestImport _import;
		string _name       = "GS2 Yield";
        string _version = "3.3.5.6";
		string _language   = "EN";
		string _context    = "Grain";
		string _syncName   = "GS2";
		bool   _multiSelect   = true;
		bool   _canAdvanced   = true;
		bool   _canSummarize  = false;
		bool   _canSelectProducts   = false;
		bool   _canSetSensors   = false;

		public eicYield()
		{
			this.Context = "Grain";		
		}
		
		public string Name {
			get {return _name;}
		}
		
        public string Version
        {
        	get
            {
                // Reports the executing assembly's version.
                Assembly assem = Assembly.GetExecutingAssembly();
                AssemblyName an = assem.GetName();
                Version ver = an.Version;

                return ver.ToString();
            }
        }
        
		public string Language {
			get {return _language;}
			set {_language = value;}
		}

		public bool MultiSelect {
			get {return _multiSelect;}
		}

		public bool CanSelectProducts {
			get {return _canSelectProducts;}
		}

		public bool CanSetSensors {
			get {return _canSetSensors;}
		}

		public bool CanAdvanced {
			get {return _canAdvanced;}
		}

		public bool CanSummarize {
			get {return _canSummarize;}
		}

		public string Context {
			get {return _context;}

			set {
				_context = value;
				// Matching ignores case. "Grain" or an empty string selects grain import, "Cotton"
				// cotton and "Forage" forage, and any other value keeps the previous import while
				// still changing _context.
				if (_context.Equals("Grain", StringComparison.OrdinalIgnoreCase) || _context.Length == 0)
					_import = new RCDGrainImport();
				else if (_context.Equals("Cotton", StringComparison.OrdinalIgnoreCase)) {
					System.Console.Write("Cotton Harvest File");
					_import = new RCDCottonImport();
                }
				else if (_context.Equals("Forage", StringComparison.OrdinalIgnoreCase)) {
					System.Console.Write("Forage Harvest File");
					_import = new RCDForageImport();
				}
			}
		}

		public string SyncName {
			get {return _syncName;}
		}

		public bool LoadDeviceProperties(IfoDeviceLoader loader) {
			return _import.LoadDeviceProperties(loader);
		}

		public bool ValidateFolder(
		 IfoDeviceLoader loader,
		 string          folder,
		 IfoCallBack     callback) {
			return _import.ValidateFolder(loader, folder, callback);
		}

		public bool ReadFiles(
		 IfoSummaryLoader loader,
		 IfoFiles         files,
		 IfoCallBack      callback) {
			return _import.ReadFiles(loader, files, callback);
		}

		public bool ShowAdvanced() {
			// The grain parameters dialog is shown for every context. It gets the current import's
			// Parameters, and they are saved only when the dialog returns OK.
			frmGrainHarvestParameters dlg = new frmGrainHarvestParameters(_import.Parameters);
			dlg.TopMost = true;
			DialogResult rtnValue = dlg.ShowDialog();
			dlg.Visible = false;
			dlg.Refresh();
			dlg.Dispose();

			if (rtnValue == DialogResult.OK) {
				_import.SaveParameters();
				return true;
			}

			return false;
		}

		public bool ShowSummary() {
			return false;
		}
	}
}
