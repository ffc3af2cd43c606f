using System;
using System.IO;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;
using Xunit;

// The readers share the registry settings and the cards' folders: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eicFOD.Tests
{
	/// <summary>Does the host program's part for the tests, as host.exe does.</summary>
	static class TestHost
	{
		/// <summary>Copies tests/data/NAME to a new temporary folder and returns the copy's path.</summary>
		public static string Card(string name)
		{
			string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
			string target = Path.Combine(Path.GetTempPath(), "eicFOD-" + Guid.NewGuid().ToString("N"), name);
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string copy = target + file.Substring(source.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			return target;
		}

		/// <summary>Creates the reader KEY through eicDescriptions, lists CARD with it and reads
		/// the listed files (all of them, or none) into a new summary loader.</summary>
		public static foSummaryLoader Read(string key, string card, out foDeviceLoader device, bool select = true)
		{
			bool? read = ReadFiles(key, card, file => select, out foSummaryLoader loader, out device);
			if (read == null)
				return null;
			Assert.True(read.Value);
			return loader;
		}

		/// <summary>Creates the reader KEY through eicDescriptions, lists CARD with it and reads the
		/// listed files that SELECT takes into a new summary loader. Gives what ReadFiles gave, or
		/// null when the reader does not take the folder.</summary>
		public static bool? ReadFiles(string key, string card, Func<IfoFile, bool> select, out foSummaryLoader loader, out foDeviceLoader device)
		{
			IfoFODD reader = new eicDescriptions().InstantiateFODD(key);
			device = new foDeviceLoader();
			loader = (foSummaryLoader)Common.CreateObject("FODM.foSummaryLoader");
			loader.DeviceLoader = device;
			foCallBack callback = new foCallBack { Quiet = true };
			reader.LoadDeviceProperties(device);
			if (!reader.ValidateFolder(device, card, callback))
				return null;
			foreach (IfoFile file in device.Device.Files)
				file.Selected = select(file);
			return reader.ReadFiles(loader, device.Device.Files, callback);
		}
	}
}
