// The start: a console program that does the host program's part. It creates eicDescriptions,
// creates readers and publishers by key through it, hands them the stand-in host objects from
// stubs/ and prints what they give back.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;

namespace Host
{
	public static class Program
	{
		/// <summary>
		/// Options may appear anywhere; Main takes them out before checking the positional count.
		/// </summary>
		const string Usage = "usage: host.exe list [KEY] | read KEY CARD [--none] | settings KEY\n"
			+ "  | publish KEY SETUPCARD OUTFOLDER [GRIDSIZE] [--profile NAME] [--firmware TEXT]\n"
			+ "  | guidance CARD | implements CARD [NAME] | copy-guidance FROM TO | rx CARD";

		/// <summary>
		/// Returns 0 on success, 1 on failure and 2 when the arguments match no form.
		/// </summary>
		public static int Main(string[] args)
		{
			List<string> rest = new List<string>(args);
			// An option given last without a value stays in the list, so the positional count no
			// longer matches and the usage text is printed.
			string profile = Option(rest, "--profile") ?? "Default";
			string firmware = Option(rest, "--firmware");
			bool none = rest.Remove("--none");
			string[] a = rest.ToArray();
			// Paths are made full before any reader is created, as the host hands them: the importers
			// move the current directory to their own folder.
			switch (a.Length > 0 ? a[0] : "")
			{
				case "list": return List(a.Length > 1 ? a[1] : null);
				case "read" when a.Length == 3: return Read(a[1], Path.GetFullPath(a[2]), !none);
				case "settings" when a.Length == 2: return Settings(a[1]);
				case "publish" when a.Length == 4 || a.Length == 5:
					return Publish(a[1], Path.GetFullPath(a[2]), Path.GetFullPath(a[3]), a.Length == 5 ? a[4] : null, profile, firmware);
				case "guidance" when a.Length == 2: return Guidance(Path.GetFullPath(a[1]));
				case "implements" when a.Length == 2 || a.Length == 3: return Implements(Path.GetFullPath(a[1]), a.Length == 3 ? a[2] : null);
				case "copy-guidance" when a.Length == 3: return CopyGuidance(Path.GetFullPath(a[1]), Path.GetFullPath(a[2]));
				case "rx" when a.Length == 2: return Rx(Path.GetFullPath(a[1]));
			}
			Console.WriteLine(Usage);
			return 2;
		}

		static string Option(List<string> args, string name)
		{
			int i = args.IndexOf(name);
			if (i < 0 || i + 1 >= args.Count)
				return null;
			string value = args[i + 1];
			// Takes out the option and its value so they are not read as positional arguments.
			args.RemoveRange(i, 2);
			return value;
		}

		static int List(string key)
		{
			eicDescriptions descriptions = new eicDescriptions();
			// An unknown key stops at once with 1; without a key every entry is listed.
			if (key != null && ((IfoFODDDescriptions)descriptions)[key] == null)
			{
				Console.WriteLine("no entry has the key " + key);
				return 1;
			}
			for (int i = 0; i < descriptions.Count; i++)
			{
				IfoFODDDescription2 d = ((IfoFODDDescriptions2)descriptions)[i];
				if (key != null && d.Key != key)
					continue;
				bool isPublisher = (bool)d.IsPublisher;
				Console.WriteLine(i + " " + d.Key + " | " + d.Name + " | " + d.ProgID + " | " + (isPublisher ? "publisher" : "reader")
					+ " | " + d.DataFilter + " | Context \"" + d.Context + "\"");
				object created = null;
				try
				{
					// Each entry is created as a publisher or a reader according to IsPublisher.
					created = isPublisher ? (object)descriptions.InstantiatePublisher(d.Key) : descriptions.InstantiateFODD(d.Key);
				}
				catch (Exception e)
				{
					// A failing entry is reported and the loop goes on to the next one.
					Console.WriteLine("    not created: " + e.GetType().Name + ": " + e.Message);
					continue;
				}
				Console.WriteLine("    " + (created == null ? "not created" : "created " + created.GetType().FullName));
			}
			return 0;
		}

		static IfoFODD CreateReader(string key)
		{
			// Every reader comes from a new eicDescriptions; null means the key is unknown.
			IfoFODD reader = new eicDescriptions().InstantiateFODD(key);
			if (reader == null)
				Console.WriteLine("no reader has the key " + key);
			return reader;
		}

		/// <summary>Lists CARD with the reader and reads the selected files into the loader.</summary>
		static bool ReadInto(IfoFODD reader, string card, IfoSummaryLoader3 summaryLoader, bool select, bool print)
		{
			foDeviceLoader deviceLoader = new foDeviceLoader();
			foCallBack callback = new foCallBack { Quiet = !print };
			// The device properties are loaded before the summary loader is given this device
			// loader and before the folder is validated.
			reader.LoadDeviceProperties(deviceLoader);
			((foSummaryLoader)summaryLoader).DeviceLoader = deviceLoader;
			if (!reader.ValidateFolder(deviceLoader, card, callback))
			{
				Console.WriteLine(reader is eicMachineReader ? "the folder holds no setup: " + card : "ValidateFolder gave false for " + card);
				return false;
			}
			// Every file the device lists after validation gets the same Selected flag; --none
			// clears them all.
			foreach (IfoFile file in deviceLoader.Device.Files)
				file.Selected = select;
			// The same callback serves validation and reading, and is quiet unless printing is
			// asked for.
			bool read = reader.ReadFiles(summaryLoader, deviceLoader.Device.Files, callback);
			if (print)
			{
				Console.WriteLine("ReadFiles: " + read);
				Print.Files(deviceLoader);
			}
			return read;
		}

		static int Read(string key, string card, bool select)
		{
			IfoFODD reader = CreateReader(key);
			if (reader == null)
				return 1;
			// The summary is printed even when ReadFiles fails with all files deselected, to show
			// what was read anyway.
			IfoSummaryLoader3 summaryLoader = (IfoSummaryLoader3)Common.CreateObject("FODM.foSummaryLoader");
			// With the files deselected the summary is printed too: it shows what was read anyway.
			if (!ReadInto(reader, card, summaryLoader, select, true) && select)
				return 1;
			Print.Summary(summaryLoader.Summary);
			return 0;
		}

		static int Settings(string key)
		{
			IfoFODD reader = CreateReader(key);
			if (reader == null)
				return 1;
			// The reader's settings are shown first; the exit code follows its result.
			bool ok = reader.ShowAdvanced();
			Console.WriteLine("ShowAdvanced: " + (ok ? "OK" : "not OK"));
			// The importer is the reader's private _import; the host reads its settings back.
			object import = reader.GetType().GetField("_import", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(reader);
			System.Collections.Specialized.NameValueCollection parameters =
				(System.Collections.Specialized.NameValueCollection)import.GetType().GetProperty("Parameters").GetValue(import, null);
			Console.WriteLine("importer settings:");
			foreach (string name in parameters)
				Console.WriteLine("    " + name + " = " + parameters[name]);
			// The first three characters of the reader key are appended to the settings path.
			string keyPath = "Software\\VB And VBA Program Settings\\FODM\\TorraNor" + key.Substring(0, 3);
			Console.WriteLine("registry HKCU\\" + keyPath + ":");
			using (RegistryKey root = Registry.CurrentUser.OpenSubKey(keyPath))
			{
				// A missing key prints an empty list; each subkey's values are printed on their
				// own lines.
				foreach (string sub in root == null ? new string[0] : root.GetSubKeyNames())
					using (RegistryKey k = root.OpenSubKey(sub))
						foreach (string name in k.GetValueNames())
							Console.WriteLine("    " + sub + "\\" + name + " = " + k.GetValue(name));
			}
			return ok ? 0 : 1;
		}

		static int Publish(string key, string sourceCard, string outFolder, string gridSize, string profile, string firmware)
		{
			bool gs3 = key.StartsWith("GS3");
			IfoSummaryLoader3 summaryLoader = (IfoSummaryLoader3)Common.CreateObject("FODM.foSummaryLoader");
			// Both readers read the source card into one summary loader, so the publisher gets
			// everything both produced; a failed read is printed but does not stop publishing.
			foreach (string readerKey in new[] { "GS2SetupReader", "GS2GrainYield" })
			{
				IfoFODD reader = CreateReader(readerKey);
				Console.WriteLine(readerKey + " read: " + ReadInto(reader, sourceCard, summaryLoader, true, false));
			}
			IfoPublisher publisher = new eicDescriptions().InstantiatePublisher(key);
			if (publisher == null)
			{
				Console.WriteLine("no publisher has the key " + key);
				return 1;
			}
			publisher.CallBack = new foCallBack { Quiet = true };
			publisher.OutputPath = outFolder;
			if (gs3)
				publisher.Properties["Profile"].Value = profile;
			if (firmware != null)
				publisher.Properties["Firmware"].Value = firmware;
			bool result;
			try
			{
				if (gridSize == null)
					result = publisher.Publish(summaryLoader.Summary);
				else
				{
					// Parsed in the invariant culture, so "2.5" means two and a half on any
					// system.
					publisher.GridSize.Value = double.Parse(gridSize, System.Globalization.CultureInfo.InvariantCulture);
					result = publisher.Publish(summaryLoader.Summary,
						gs3 ? FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE : FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE,
						FODM_PublishFlags.FODM_NO_PUBLISH_FLAGS);
				}
			}
			catch (Exception e)
			{
				// Publish errors are printed with their inner message and give exit code 1.
				Console.WriteLine(e.Message + (e.InnerException != null ? ": " + e.InnerException.Message : ""));
				return 1;
			}
			Console.WriteLine("Publish: " + result + " to " + publisher.OutputPath);
			Console.WriteLine("ResultXML: " + publisher.ResultXML);
			// Every file under the output folder is listed with its size, including files that
			// were there before.
			if (Directory.Exists(outFolder))
				foreach (string file in Directory.GetFiles(outFolder, "*", SearchOption.AllDirectories))
					Console.WriteLine("    " + file + " (" + new FileInfo(file).Length + " bytes)");
			return result ? 0 : 1;
		}

		static int Guidance(string card)
		{
			eicMachineReader reader = new eicMachineReader();
			// Guidance is read from the card's RCD subfolder, and each entry's XML is printed
			// deserialized.
			foreach (eicGuidance g in reader.ReadGuidance(Path.Combine(card, "RCD"), new foCallBack { Quiet = true }))
			{
				Console.WriteLine(g.Type + " " + g.Name + " ID " + g.ID + " field " + g.FieldID);
				Console.WriteLine("    " + reader.DeserializeGuideance(g.Type, g.XML));
			}
			return 0;
		}

		static int Implements(string card, string name)
		{
			eicMachineReader reader = new eicMachineReader();
			string rcd = Path.Combine(card, "RCD");
			foCallBack callback = new foCallBack { Quiet = true };
			// With a name only the implements matching it are read; otherwise all of them.
			foreach (eicMachine m in name == null ? reader.ReadImplements(rcd, callback) : reader.ReadImplements(name, rcd, callback))
			{
				Console.WriteLine(m.Name + " serial " + m.SerialNumber + " ID " + m.ID);
				Console.WriteLine("    " + reader.DeserializeImplement(m.XML));
			}
			return 0;
		}

		static int CopyGuidance(string from, string to)
		{
			eicMachineReader reader = new eicMachineReader();
			// Prints, for both folders, whether guidance lines and a map exist, so the copy's
			// effect shows before and after.
			Action state = () =>
			{
				Console.WriteLine("    " + from + ": lines " + reader.GuidanceLinesExist(from) + ", map " + reader.MapExists(from));
				Console.WriteLine("    " + to + ": lines " + reader.GuidanceLinesExist(to) + ", map " + reader.MapExists(to));
			};
			Console.WriteLine("before:");
			state();
			Console.WriteLine("CopyGuidanceLines: " + reader.CopyGuidanceLines(from, to));
			Console.WriteLine("after:");
			state();
			return 0;
		}

		static int Rx(string card)
		{
			IfoFODD reader = CreateReader("GS2SetupReader");
			IfoSummaryLoader3 summaryLoader = (IfoSummaryLoader3)Common.CreateObject("FODM.foSummaryLoader");
			// The setup must be read first; the layers are then taken from the reader's RxReaders.
			if (!ReadInto(reader, card, summaryLoader, true, false))
				return 1;
			eicRxReaders rxReaders = ((eicMachineReader)reader).RxReaders;
			rxReaders.Callback = new foCallBack { Quiet = true };
			List<string> folders = new List<string>();
			// Each layer is printed, and each folder is kept once for the shapefile count after
			// conversion.
			foreach (eicRxReader rx in rxReaders)
			{
				Console.WriteLine("layer " + rx.Key + " folder " + rx.Folder + " file " + rx.Filename);
				if (!folders.Contains(rx.Folder))
					folders.Add(rx.Folder);
			}
			Console.WriteLine("ConvertToShapefiles: " + rxReaders.ConvertToShapefiles());
			foreach (string folder in folders)
				foreach (string shx in Directory.GetFiles(folder.Replace('\\', '/'), "*.shx"))
					// A .shx file is a 100-byte header and 8 bytes per record.
					Console.WriteLine("    " + Path.ChangeExtension(shx, ".shp") + ": " + (new FileInfo(shx).Length - 100) / 8 + " records");
			return 0;
		}
	}
}
