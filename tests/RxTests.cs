/*
 * Reads the setupcard through the GS2 setup reader, then turns the prescription layers it found
 * into shapefiles written beside them in the field folder, and checks each feature's RATE.
 */
using System.IO;
using System.Linq;
using NetTopologySuite.IO.Esri;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class RxTests
	{
		[Fact]
		public void PrescriptionLayersBecomeShapefilesWithTheirRates()
		{
			string card = TestHost.Card("setupcard");
			string field = Path.Combine(card, "RCD", "6f1c2a40-0000-4c5d-9a3e-0000000000f1");
			eicMachineReader reader = (eicMachineReader)new eicDescriptions().InstantiateFODD("GS2SetupReader");
			foDeviceLoader device = new foDeviceLoader();
			Assert.True(reader.ValidateFolder(device, card, null));
			Assert.True(reader.ReadFiles(new foSummaryLoader(), device.Device.Files, null));

			eicRxReaders layers = reader.RxReaders;
			var keys = new System.Collections.Generic.List<string>();
			foreach (eicRxReader layer in layers)
				keys.Add(layer.Key + " " + layer.Filename);
			// Each layer's key is its file name without the .fdRx extension.
			Assert.Equal(new[] { "Rx_1 Rx_1.fdRx", "Rx_2 Rx_2.fdRx" }, keys);
			layers.Callback = new foCallBack { Quiet = true };
			// ConvertToShapefiles returns how many layers it converted; here that is both.
			Assert.Equal(2, layers.ConvertToShapefiles());

			// The rates come back as doubles, one per feature, in the order the shapefile stores
			// them.
			Assert.Equal(new[] { 120.5, 135.25, 150 }, Shapefile.ReadAllFeatures(Path.Combine(field, "Rx_1.shp")).Select(f => (double)f.Attributes["RATE"]));
			Assert.Equal(new[] { 32000.0, 34500 }, Shapefile.ReadAllFeatures(Path.Combine(field, "Rx_2.shp")).Select(f => (double)f.Attributes["RATE"]));
		}
	}
}
