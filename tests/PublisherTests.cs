/*
 * Round-trips data through the GS2 and GS3 publishers. A summary read from the publish-setup card
 * is published into a fresh temporary folder and read back with the setup reader, or its
 * prescription layer is turned into a shapefile and checked against the grain sites it came from.
 * Publishers are made through eicDescriptions, and each runs inside a Settings scope, so its
 * registry settings start from defaults and are put back afterwards. Failed publishes must throw
 * and leave their output folder uncreated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class PublisherTests
	{
		/// <summary>
		/// Folder name, under RCD, of the field whose guidance and prescription files the tests put
		/// in place and read back.
		/// </summary>
		const string Field = "6f1c2a40-8b0e-4c5d-9a3e-2b7d4e5f6a01";

		/// <summary>Saves a reader's or publisher's registry settings and removes them, so it starts
		/// from its defaults; puts them back on Dispose.</summary>
		sealed class Settings : IDisposable
		{
			readonly string _path;
			/// <summary>
			/// Values of the key as found, or null when the key did not exist; only the key's own
			/// values are kept, not its subkeys.
			/// </summary>
			readonly Dictionary<string, object> _values;

			public Settings(string name)
			{
				// The name is appended with no separator, so "GS2\\RxExport" gives the key
				// TorraNorGS2\\RxExport under the FODM settings.
				_path = "Software\\VB And VBA Program Settings\\FODM\\TorraNor" + name;
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_path))
					_values = key == null ? null : key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
				// With false as the second argument, deleting a key that is not there throws
				// nothing.
				Registry.CurrentUser.DeleteSubKeyTree(_path, false);
			}

			public void Dispose()
			{
				// Drops whatever the test wrote, then recreates the key only when it existed
				// before.
				Registry.CurrentUser.DeleteSubKeyTree(_path, false);
				if (_values != null)
					using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_path))
						foreach (KeyValuePair<string, object> v in _values)
							key.SetValue(v.Key, v.Value);
			}
		}

		static string EmptyFolder()
		{
			// The path lies under a new uniquely named temporary folder and is not created here,
			// so a test can check that a failed publish leaves it absent.
			return Path.Combine(Path.GetTempPath(), "eicFOD-" + Guid.NewGuid().ToString("N"), "Out");
		}

		/// <summary>The setup the summary holds, one line per thing.</summary>
		static List<string> Setup(IfoSummary3 summary)
		{
			foSummary s = (foSummary)summary;
			// Crops, products, tasks, operators and machines follow the domains, each in
			// collection order, so two setups compare equal only when both content and order
			// match.
			return s.Domains.Select(d => "domain " + d.Key + "|" + d.Name + "|" + d.DomainType + "|" + d.ParentKey + "|" + d.ReportedArea + "|" + d.BoundaryWKT)
				.Concat(s.Crops.Select(c => "crop " + c.Key + "|" + c.Name + "|" + c.Properties["DeereLegacyID"].Value + "|" + string.Join(",", c.Commodities)))
				.Concat(s.Products.Select(p => "product " + p.Key + "|" + p.Name + "|" + p.ProductType + "|" + p.ProductForm + "|" + p.AppUOM + "|" + p.SubType))
				.Concat(s.Tasks.Select(t => "task " + t.Key + "|" + t.Name))
				.Concat(s.Operators.Select(o => "operator " + o.Key + "|" + o.Name))
				.Concat(s.Machines.Select(m => "machine " + m.Key + "|" + m.Name + "|" + m.IsMachine + "|" + m.SubType)).ToList();
		}

		[Fact]
		public void GS2ResourcesComeBackAsTheSameSetupAndKeepTheCardsGuidance()
		{
			string card = TestHost.Card("publish-setup");
			foSummaryLoader source = TestHost.Read("GS2SetupReader", card, out _);
			List<string> expected = Setup(source.Summary);
			// A machine under the erid of one read from the card is left out: the first one wins.
			source.AddMachine("JD S780", "JD S780", "", true).GUID = ((foSummary)source.Summary).Machines[1].Key;
			string output = EmptyFolder();
			// The card already has the field's catalog with an AB line and a curved track.
			Directory.CreateDirectory(Path.Combine(output, "RCD", Field));
			foreach (string name in new[] { "ImportExport.SpatialCatalog", "Curve1.fdShape" })
				File.Copy(Path.Combine(card, "RCD", Field, name), Path.Combine(output, "RCD", Field, name));

			using (new Settings("GS2\\RxExport"))
			{
				IfoPublisher publisher = new eicDescriptions().InstantiatePublisher("GS2Publisher");
				// A folder already named RCD is kept as it is.
				publisher.OutputPath = Path.Combine(output, "RCD");
				Assert.Equal(Path.Combine(output, "RCD"), publisher.OutputPath);
				// So is one with a trailing separator or in another case; a name that only ends in RCD gets its own.
				foreach (string name in new[] { "RCD" + Path.DirectorySeparatorChar, "rcd", "XRCD" })
				{
					publisher.OutputPath = Path.Combine(output, name);
					Assert.Equal(name == "XRCD" ? Path.Combine(output, name, "RCD") : Path.Combine(output, name), publisher.OutputPath);
				}
				publisher.OutputPath = Path.Combine(output, "RCD");
				Assert.True(publisher.Publish(source.Summary));
				Assert.Contains("written=\"true\"", publisher.ResultXML);

				// An unknown firmware fails and writes nothing.
				string other = EmptyFolder();
				publisher.OutputPath = other;
				publisher.Properties["Firmware"].Value = "GS9 1.0";
				// The failure surfaces as a plain Exception with this fixed message rather than as
				// a false result.
				Assert.Equal("Publish failed unexpectedly", Assert.Throws<Exception>(() => publisher.Publish(source.Summary)).Message);
				Assert.False(Directory.Exists(other));
			}

			// Reads back from the output's parent folder, since the setup reader takes the card
			// root that holds RCD, not RCD itself.
			foSummaryLoader back = TestHost.Read("GS2SetupReader", output, out _);
			Assert.Equal(expected, Setup(back.Summary));
			// The field's area survives the round trip with its unit, printed as 16.19 ha.
			Assert.Equal("16.19 ha", ((foSummary)back.Summary).Domains[Field].ReportedArea.ToString());
			// Splitting the WKT at "),(" gives one piece per ring, so 2 means the outer ring and
			// its hole both came back.
			Assert.Equal(2, ((foSummary)back.Summary).Domains[Field].BoundaryWKT.Split(new[] { "),(" }, StringSplitOptions.None).Length);
			List<eicGuidance> lines = new eicMachineReader().ReadGuidance(Path.Combine(output, "RCD"), null);
			// Only the AB line and the curved track placed in the field folder before publishing
			// are listed afterwards.
			Assert.Equal(new[] { "East-West 1", "Curve1.fdShape" }, lines.Select(g => g.Name));
		}

		[Fact]
		public void GS2PrescriptionCellsHoldTheMeanOfTheirGrainSites()
		{
			string card = TestHost.Card("publish-setup");
			foSummaryLoader source;
			// The default 14 s yield delay gives the first five of the ten sites a value; the
			// other five are marked missing, and lie in the same cells.
			using (new Settings("GS2\\GrainImport"))
				source = TestHost.Read("GS2GrainYield", card, out _);
			string output = EmptyFolder();
			using (new Settings("GS2\\RxExport"))
			{
				IfoPublisher publisher = new eicDescriptions().InstantiatePublisher("GS2Publisher");
				publisher.OutputPath = output;
				// With a 10 m grid the ten sites fall into two cells, as checked below.
				publisher.GridSize.Value = 10;
				Assert.True(publisher.Publish(source.Summary, FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE, FODM_PublishFlags.FODM_NO_PUBLISH_FLAGS));
			}

			// Reads the published output as a card, so its prescription file can be converted to
			// shapefiles.
			eicMachineReader reader = (eicMachineReader)new eicDescriptions().InstantiateFODD("GS2SetupReader");
			foDeviceLoader device = new foDeviceLoader();
			Assert.True(reader.ValidateFolder(device, output, null));
			Assert.True(reader.ReadFiles((foSummaryLoader)Common.CreateObject("FODM.foSummaryLoader"), device.Device.Files, null));
			// One layer is converted, and it is written as Rx_1.shp in the field's folder.
			Assert.Equal(1, reader.RxReaders.ConvertToShapefiles());

			// The sites of the region at index 1 are the ones that were gridded; their X and Y are
			// compared with the cell envelopes in degrees.
			List<foSite> sites = ((foSummary)source.Summary).Regions[1].Sites;
			Feature[] cells = Shapefile.ReadAllFeatures(Path.Combine(output, "RCD", Field, "Rx_1.shp"));
			Assert.Equal(2, cells.Length);
			int covered = 0;
			foreach (Feature cell in cells)
			{
				Envelope e = cell.Geometry.EnvelopeInternal;
				// Square cells of 10 m: a degree of latitude is about 111.2 km.
				Assert.Equal(10.0, e.Height * 111195.08, 1);
				// Each envelope is taken half-open, so a site on the edge shared by the two cells
				// is counted in one cell only.
				List<foSite> inside = sites.Where(x => x.X >= e.MinX && x.X < e.MaxX && x.Y >= e.MinY && x.Y < e.MaxY).ToList();
				covered += inside.Count;
				// Sites marked not available are left out of the mean, so a cell's RATE is the
				// average first sensor value of its valued sites, to nine decimals.
				Assert.Equal(inside.Where(x => x.State != FODM_MappableStates.mpsNotAvailable).Average(x => x.SensorValues[0]),
					Convert.ToDouble(cell.Attributes["RATE"]), 9);
			}
			// All ten sites lie in some cell, so none was dropped from the grid.
			Assert.Equal(10, covered);
			// Four sites with a value and four marked missing.
			Assert.Contains(cells, c => Convert.ToDouble(c.Attributes["RATE"]) == 9.5);
		}

		[Fact]
		public void TheMaskOverloadPublishesWhatTheMaskAsks()
		{
			foSummaryLoader source;
			using (new Settings("GS2\\GrainImport"))
				source = TestHost.Read("GS2GrainYield", TestHost.Card("publish-setup"), out _);
			foreach (string key in new[] { "GS2", "GS3" })
				using (new Settings(key + "\\RxExport"))
				{
					IfoPublisher publisher = new eicDescriptions().InstantiatePublisher(key + "Publisher");
					string output = EmptyFolder(), resources = EmptyFolder();
					publisher.OutputPath = output;
					publisher.GridSize.Value = 10;
					// Both branches pass the grid-size mask, through the overload that takes only
					// a mask.
					Assert.True(publisher.Publish(source.Summary, key == "GS2" ? FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE : FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE));
					// The result XML names the grid size used and the ExportOnly catalog that the
					// prescription went to.
					Assert.Contains("gridSize=\"10\"", publisher.ResultXML);
					Assert.Contains("ExportOnly.SpatialCatalog", publisher.ResultXML);
					// The publisher stores the grid size under its own RxExport key as the string
					// 10; the Settings scope removes it again.
					using (RegistryKey saved = Registry.CurrentUser.OpenSubKey("Software\\VB And VBA Program Settings\\FODM\\TorraNor" + key + "\\RxExport"))
						Assert.Equal("10", saved.GetValue("GridSize"));
					// Resources only: no prescriptions.
					publisher.OutputPath = resources;
					Assert.True(publisher.Publish(source.Summary, FODM_PublishMasks.fodPublishMaskAll));
					Assert.DoesNotContain("ExportOnly.SpatialCatalog", publisher.ResultXML);
				}
		}

		[Fact]
		public void GS3PublisherWritesTheSetupIntoTheProfile()
		{
			string card = TestHost.Card("publish-setup");
			foSummaryLoader source = TestHost.Read("GS2SetupReader", card, out _);
			string output = EmptyFolder();
			using (new Settings("GS3\\RxExport"))
			{
				IfoPublisher publisher = new eicDescriptions().InstantiatePublisher("GS3Publisher");
				publisher.OutputPath = output;
				// The profile name becomes a folder under Profiles in the output, which is where
				// the setup is read back from.
				publisher.Properties["Profile"].Value = "North";
				Assert.True(publisher.Publish(source.Summary));

				string other = EmptyFolder();
				publisher.OutputPath = other;
				// The GS3 publisher does not accept a GS2 firmware string, so the publish throws
				// and the folder is not created.
				publisher.Properties["Firmware"].Value = "GS2 4.3 (2012 Summer Bundle)";
				Assert.Equal("Publish failed unexpectedly", Assert.Throws<Exception>(() => publisher.Publish(source.Summary)).Message);
				Assert.False(Directory.Exists(other));
			}

			foSummaryLoader back = TestHost.Read("GS2SetupReader", Path.Combine(output, "Profiles", "North"), out _);
			Assert.Equal(Setup(source.Summary), Setup(back.Summary));
		}
	}
}
