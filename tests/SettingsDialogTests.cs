/*
 * Drives the grain and cotton readers' settings dialog through its controls and presses OK. A new
 * reader then shows whether the edited values were stored in the registry. The dialog is modal, so
 * the edits run from an Application.Idle handler while it is open. Both registry keys are saved
 * before the test and restored after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class SettingsDialogTests
	{
		const string Grain = @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport";
		const string Cotton = @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\CottonImport";

		[Fact]
		public void OkStoresTheEditedSettingsForGrainAndCotton()
		{
			// Both keys are saved first because pressing OK writes into them.
			Dictionary<string, object> grain = SaveKey(Grain), cotton = SaveKey(Cotton);
			try
			{
				Assert.True(ShowAdvanced("GS2GrainYield", form =>
				{
					form.Controls.Find("txtYieldDelay", true)[0].Text = "4";
					((CheckBox)form.Controls.Find("chkTransition", true)[0]).Checked = true;
					((CheckBox)form.Controls.Find("chkMerge", true)[0]).Checked = false;
				}));
				// A new reader reads the stored values, so these checks show what OK wrote, not
				// what the open dialog held.
				NameValueCollection settings = Settings("GS2GrainYield");
				Assert.Equal("4", settings["OverrideYieldDelay"]);
				Assert.Equal("True", settings["UseStatusTransitionFilter"]);
				Assert.Equal("False", settings["MergeRegions"]);

				// Cotton's settings hold only MergeRegions and IgnoreLoads; its dialog opens on them.
				Assert.True(ShowAdvanced("GS2CottonYield", form =>
				{
					((CheckBox)form.Controls.Find("chkMerge", true)[0]).Checked = false;
					((CheckBox)form.Controls.Find("chkIgnore", true)[0]).Checked = false;
				}));
				settings = Settings("GS2CottonYield");
				Assert.Equal("False", settings["MergeRegions"]);
				Assert.Equal("False", settings["IgnoreLoads"]);
			}
			finally
			{
				RestoreKey(Grain, grain);
				RestoreKey(Cotton, cotton);
			}
		}

		/// <summary>Opens KEY's settings dialog, lets EDIT change the open form's controls, then presses OK.</summary>
		static bool ShowAdvanced(string key, Action<Form> edit)
		{
			IfoFODD reader = new eicDescriptions().InstantiateFODD(key);
			// Declared before it is assigned, so the lambda can remove itself by name.
			EventHandler idle = null;
			idle = (sender, e) =>
			{
				// The modal dialog's message loop raises Idle, so the handler finds the visible
				// dialog while ShowAdvanced is still waiting.
				foreach (Form form in Application.OpenForms)
					if (form is frmGrainHarvestParameters && form.Visible)
					{
						// Unhooks before editing, so the edits and the click run once rather than
						// on every later idle.
						Application.Idle -= idle;
						edit(form);
						((Button)form.Controls.Find("cmdOK", true)[0]).PerformClick();
						return;
					}
			};
			Application.Idle += idle;
			// The finally removes the handler even if the dialog never appeared or ShowAdvanced
			// throws.
			try { return reader.ShowAdvanced(); }
			finally { Application.Idle -= idle; }
		}

		/// <summary>The settings a new reader's importer (its private _import) reads from the registry.</summary>
		static NameValueCollection Settings(string key)
		{
			IfoFODD reader = new eicDescriptions().InstantiateFODD(key);
			// Reaches the reader's private _import field and its Parameters property by
			// reflection; a renamed member makes GetField or GetProperty give null, and this line
			// then throws.
			object import = reader.GetType().GetField("_import", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
			return (NameValueCollection)import.GetType().GetProperty("Parameters").GetValue(import, null);
		}

		static Dictionary<string, object> SaveKey(string path)
		{
			Dictionary<string, object> values = new Dictionary<string, object>();
			// A missing key gives an empty dictionary.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
				foreach (string name in key == null ? new string[0] : key.GetValueNames())
					values[name] = key.GetValue(name);
			return values;
		}

		static void RestoreKey(string path, Dictionary<string, object> values)
		{
			// CreateSubKey opens the key or creates it. All its current values are deleted before
			// the saved ones are written, so a key that did not exist before is left present but
			// empty.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
			{
				foreach (string name in key.GetValueNames())
					key.DeleteValue(name);
				foreach (KeyValuePair<string, object> value in values)
					key.SetValue(value.Key, value.Value);
			}
		}
	}
}
