/*
 * Exercises the machine reader on a temporary copy of the setupcard data. It lists implements and
 * guidance lines from the card's RCD folder, and copies one field's guidance catalog and track
 * file into another field folder. Each test copies the card anew, so the copy into the sibling
 * field folder changes no other test's data.
 */
using System.IO;
using System.Linq;
using System.Xml;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class GuidanceTests
	{
		/// <summary>
		/// Folder name of the field that holds the card's guidance; every listed line reports it as
		/// its FieldID, and it is the source folder of the copy.
		/// </summary>
		const string NorthField = "6f1c2a40-0000-4c5d-9a3e-0000000000f1";

		[Fact]
		public void ImplementsAreListedAllOrByName()
		{
			string rcd = Path.Combine(TestHost.Card("setupcard"), "RCD");
			eicMachineReader reader = new eicMachineReader();

			Assert.Equal(new[] { "1770NT 16-row A01770X123456", "R4038 1N04038XCKK012345" },
				reader.ReadImplements(rcd, null).Select(m => m.Name + " " + m.SerialNumber));
			// The lowercase filter still yields exactly the one R4038 sprayer, so case does not
			// matter to it.
			eicMachine sprayer = reader.ReadImplements("r4038", rcd, null).Single();
			Assert.Equal("0a5e1d3c-0000-4a2b-8c3d-000000000092", sprayer.ID);
			Assert.Contains("Name:  R4038, SN:  1N04038XCKK012345", reader.DeserializeImplement(sprayer.XML));
		}

		[Fact]
		public void GuidanceIsListedWithItsField()
		{
			string rcd = Path.Combine(TestHost.Card("setupcard"), "RCD");
			eicMachineReader reader = new eicMachineReader();

			var lines = reader.ReadGuidance(rcd, null);
			Assert.Equal(new[] { "IABLine East-West 1", "IABLine North-South 2", "ICircleTrack Pivot", "ICurvedTrackLine Curve1.fdShape" },
				lines.Select(g => g.Type + " " + g.Name));
			Assert.All(lines, g => Assert.Equal(NorthField, g.FieldID));
			Assert.Contains("Name:  Pivot", reader.DeserializeGuideance(lines[2].Type, lines[2].XML));
		}

		[Fact]
		public void GuidanceLinesAreCopiedFirstWithTheirTrackFile()
		{
			string rcd = Path.Combine(TestHost.Card("setupcard"), "RCD");
			string from = Path.Combine(rcd, NorthField);
			string to = Path.Combine(rcd, "6f1c2a40-0000-4c5d-9a3e-0000000000f2");
			string none = Path.Combine(rcd, "6f1c2a40-0000-4c5d-9a3e-0000000000f3");
			eicMachineReader reader = new eicMachineReader();
			// Before the copy the target field folder has no guidance lines, so the later true
			// result comes from the copy itself.
			Assert.False(reader.GuidanceLinesExist(to));

			Assert.True(reader.CopyGuidanceLines(from, to));
			XmlDocument catalog = new XmlDocument();
			catalog.Load(Path.Combine(to, "ImportExport.SpatialCatalog"));
			// The copied catalog keeps the source's four items in order; the last has an empty or
			// absent name attribute, which GetAttribute gives as an empty string either way.
			Assert.Equal(new[] { "East-West 1", "North-South 2", "Creek curve", "" },
				catalog.DocumentElement["SpatialItems"].ChildNodes.Cast<XmlElement>().Select(e => e.GetAttribute("name")));
			Assert.Equal(File.ReadAllText(Path.Combine(from, "Curve1.fdShape")), File.ReadAllText(Path.Combine(to, "Curve1.fdShape")));
			Assert.True(reader.GuidanceLinesExist(to));

			// A folder without a catalog gets nothing.
			Assert.False(reader.MapExists(none));
			Assert.False(reader.CopyGuidanceLines(from, none));
			Assert.False(Directory.Exists(none));
		}
	}
}
