/*
 * Holds a fixed crop table that turns crop text into a table entry, a legacy tag or a display id.
 * It also holds two importers that scan a card's RCD folder for log streams and wrap each stream
 * as a file object for the host's loader. gsCrops is filled once in its constructor and then
 * searched linearly: first for an exact match, then with two fallback steps. RCDGrainImport keeps
 * seven text settings in a NameValueCollection, seeded with defaults and overlaid from the current
 * user's registry, and passes that collection to every RCDGrainFile it builds. ValidateFolder
 * fills the device's file list, and ReadFiles then reads the selected entries with one shared unit
 * factory and a percent progress bar. RCDAppImport repeats the folder scan for RCDAppFile but
 * keeps no settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using TorraNor.COM.FODM;

using TorraNor.COM.UOM;
using System.Collections.Specialized;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;

using Microsoft.Win32;

using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.Models;


#pragma warning disable 1591

namespace TorraNor.FODDs.eicFOD
{

    /// <summary>
    /// Crop lookup table held as an ArrayList of gsCrop entries built in the constructor. Lookups
    /// scan it in insertion order, so when two entries share a key ignoring case, the one added
    /// first wins.
    /// </summary>
    public class gsCrops
    {
        /// <summary>
        /// Filled only by AddCrop during construction; nothing in this class removes or reorders
        /// entries afterwards.
        /// </summary>
        private ArrayList _crops = new ArrayList();

        /// <summary>
        /// Legacy tags run from 0 to 168 in order, then jump to 175 for Sweet Corn, so tags 169 to
        /// 174 match no entry. Display ids are not a formula of the tag. Tags 1 to 5 match their
        /// ids, and later entries fall further behind the tag each time Corn (Wet), Soybeans or
        /// Cotton takes a high id (173, 174, 175).
        /// </summary>
        public gsCrops()
        {
            // Arguments are legacy tag, display id, then name. Tags and display ids are not
            // unique: "None" and "No Crop present" both have display id 0. A reverse lookup by id
            // would be ambiguous.
            AddCrop(0, 0, "None");
            AddCrop(1, 1, "Alfalfa");
            AddCrop(2, 2, "Barley");
            AddCrop(3, 3, "Edible Beans");
            AddCrop(4, 4, "Navy Beans");
            AddCrop(5, 5, "Canola");
            AddCrop(6, 173, "Corn (Wet)");
            AddCrop(7, 6, "Flax");
            AddCrop(8, 7, "Grass Seeds");
            AddCrop(9, 8, "Lentils");
            AddCrop(10, 9, "Millet");
            AddCrop(11, 10, "Mustard");
            AddCrop(12, 11, "Oats");
            AddCrop(13, 12, "Peas(Black-Eyed)");
            AddCrop(14, 13, "Peas (Field)");
            AddCrop(15, 14, "Popcorn (Yellow)");
            AddCrop(16, 15, "Popcorn (White)");
            AddCrop(17, 16, "Rape Seed");
            AddCrop(18, 17, "Rice (Long)");
            AddCrop(19, 18, "Rice (Medium)");
            AddCrop(20, 19, "Rye");
            AddCrop(21, 20, "Safflower");
            AddCrop(22, 21, "Sorghum");
            AddCrop(23, 174, "Soybeans");
            AddCrop(24, 22, "Sunflower (Oil)");
            AddCrop(25, 23, "Sunflower(Stripe)");
            AddCrop(26, 24, "Wheat (Durum)");
            AddCrop(27, 25, "Wheat(Hrd Rd Spr)");
            AddCrop(28, 26, "Wheat(Hrd Rd Wtr)");
            AddCrop(29, 27, "Wheat(Sft Rd Wtr)");
            AddCrop(30, 28, "Wheat (White)");
            AddCrop(31, 29, "Chickpeas");
            AddCrop(32, 30, "Lupins");
            AddCrop(33, 31, "Barley (Euro Spr)");
            AddCrop(34, 32, "Barley (Euro Wtr)");
            AddCrop(35, 33, "Barley (Euro 6)");
            AddCrop(36, 34, "Corn (Euro)");
            AddCrop(37, 35, "Oats (Euro)");
            AddCrop(38, 36, "Peas (Euro)");
            AddCrop(39, 37, "Popcorn (Euro)");
            AddCrop(40, 38, "Rape Seed (E Ind)");
            AddCrop(41, 39, "Rye (Euro)");
            AddCrop(42, 40, "Sunflower (E Ind)");
            AddCrop(43, 41, "Sunflower (E Oil)");
            AddCrop(44, 42, "Triticale (Euro)");
            AddCrop(45, 43, "Wheat (Euro Feed)");
            AddCrop(46, 44, "Wheat (Euro Wtr)");
            AddCrop(47, 45, "Rape Seed (E Oil)");
            AddCrop(48, 175, "Cotton");
            AddCrop(49, 46, "Asparagus");
            AddCrop(50, 47, "Balm");
            AddCrop(51, 48, "Beets");
            AddCrop(52, 49, "Belgian endive");
            AddCrop(53, 50, "Broad Beans");
            AddCrop(54, 51, "Broccoli");
            AddCrop(55, 52, "Brussels Sprouts");
            AddCrop(56, 53, "Buckwheat");
            AddCrop(57, 54, "Cabbage-lettuce");
            AddCrop(58, 55, "Caraway seed");
            AddCrop(59, 56, "Carrots");
            AddCrop(60, 57, "Castor beans");
            AddCrop(61, 58, "Cauliflower");
            AddCrop(62, 59, "Celery");
            AddCrop(63, 60, "Chervil");
            AddCrop(64, 61, "Chicory");
            AddCrop(65, 62, "Chinese cabbage");
            AddCrop(66, 63, "Clover");
            AddCrop(67, 64, "Corn silage");
            AddCrop(68, 65, "Corn cob mix");
            AddCrop(69, 66, "Corn salad");
            AddCrop(70, 67, "Crambe");
            AddCrop(71, 68, "Cucumber");
            AddCrop(72, 69, "Digitalis lanate");
            AddCrop(73, 70, "Dill");
            AddCrop(74, 71, "Elephant-grass");
            AddCrop(75, 72, "Endives");
            AddCrop(76, 73, "English rye grass");
            AddCrop(77, 74, "Evening primrose");
            AddCrop(78, 75, "Field meadow-grass");
            AddCrop(79, 76, "Fodderbeet");
            AddCrop(80, 77, "French beans");
            AddCrop(81, 78, "Gherkin");
            AddCrop(82, 79, "Ginseng");
            AddCrop(83, 80, "Grain maize");
            AddCrop(84, 81, "Grass forage");
            AddCrop(85, 82, "Grassland");
            AddCrop(86, 83, "Green cabbage");
            AddCrop(87, 84, "Green peas");
            AddCrop(88, 85, "Hard fescue grass");
            AddCrop(89, 86, "Haricot beans");
            AddCrop(90, 87, "Headed cabbage");
            AddCrop(91, 88, "Hemp");
            AddCrop(92, 89, "Hops");
            AddCrop(93, 90, "Hypericum");
            AddCrop(94, 91, "Iceberg salad");
            AddCrop(95, 92, "Italian rye-grass");
            AddCrop(96, 93, "Jerusalem artichoke");
            AddCrop(97, 94, "Kale");
            AddCrop(98, 95, "Leek");
            AddCrop(99, 96, "Lettuce");
            AddCrop(100, 97, "Lucerne");
            AddCrop(101, 98, "Lupine");
            AddCrop(102, 99, "Marowfat peas");
            AddCrop(103, 100, "Melon");
            AddCrop(104, 101, "Mushrooms");
            AddCrop(105, 102, "Oignons");
            AddCrop(106, 103, "Oregano");
            AddCrop(107, 104, "Parsley");
            AddCrop(108, 105, "Peanuts");
            AddCrop(109, 106, "Picklers");
            AddCrop(110, 107, "Poppy seed");
            AddCrop(111, 108, "Potatoes sweet");
            AddCrop(112, 109, "Potatoes for chips");
            AddCrop(113, 110, "Potatoes for retail");
            AddCrop(114, 111, "Potatoes for starch");
            AddCrop(115, 112, "Pumpkins");
            AddCrop(116, 113, "Raddicchio");
            AddCrop(117, 114, "Raddice");
            AddCrop(118, 115, "Red beet");
            AddCrop(119, 116, "Red cabbage");
            AddCrop(120, 117, "Red fescue grass");
            AddCrop(121, 118, "Red kidney beans");
            AddCrop(122, 119, "Rettich");
            AddCrop(123, 120, "Rhubarb");
            AddCrop(124, 121, "Salad");
            AddCrop(125, 122, "Savoy cabbage");
            AddCrop(126, 123, "Scorzonera");
            AddCrop(127, 124, "Seed potatoes");
            AddCrop(128, 125, "Sesame");
            AddCrop(129, 126, "Shallots");
            AddCrop(130, 127, "Silver Onions");
            AddCrop(131, 128, "Spear grass");
            AddCrop(132, 129, "Spinach");
            AddCrop(133, 130, "Strawberries");
            AddCrop(134, 131, "Stubbel tuber");
            AddCrop(135, 132, "Sugarbeet");
            AddCrop(136, 133, "Sugar cane");
            AddCrop(137, 134, "Sugar corn");
            AddCrop(138, 135, "Tankard turnip");
            AddCrop(139, 136, "Tick beans");
            AddCrop(140, 137, "Tobacco");
            AddCrop(141, 138, "Tomatoes");
            AddCrop(142, 139, "Tuber fennel");
            AddCrop(143, 140, "Turnip cabbage");
            AddCrop(144, 141, "Turnip-rooted celery");
            AddCrop(145, 142, "Vetch");
            AddCrop(146, 143, "White beans");
            AddCrop(147, 144, "White cabbage");
            AddCrop(148, 145, "Wood carrot");
            AddCrop(149, 146, "Set aside");
            AddCrop(150, 0, "No Crop present");
            AddCrop(151, 147, "Hyracinth");
            AddCrop(152, 148, "Tulip");
            AddCrop(153, 149, "Narcissus");
            AddCrop(154, 150, "Gladiolus");
            AddCrop(155, 151, "Crocus");
            AddCrop(156, 152, "Lily");
            AddCrop(157, 153, "Iris");
            AddCrop(158, 154, "Dahlia");
            AddCrop(159, 155, "Apples");
            AddCrop(160, 156, "Pears");
            AddCrop(161, 157, "Peaches");
            AddCrop(162, 158, "Apricots");
            AddCrop(163, 159, "Melons tree");
            AddCrop(164, 160, "Oranges");
            AddCrop(165, 161, "Lemons");
            AddCrop(166, 162, "Almonds");
            AddCrop(167, 163, "Vines");
            AddCrop(168, 164, "Olives");
            // Sweet Corn is the only entry above tag 168, and it is added last, so it loses any
            // case-insensitive key tie with an earlier entry.
            AddCrop(175, 171, "Sweet Corn");

        }

        /// <summary>
        /// Returns the table entry itself, or null when all three attempts miss. The input is
        /// lowercased first, so a null text throws NullReferenceException before any lookup.
        /// </summary>
        public gsCrop TextToGSCrop(String text)
        {
            gsCrop crop = null;
            text = text.ToLower();
            // Only this exact text is rewritten. "Soybean (Food)" lowercases to "soybean (food)"
            // and is not rewritten; NameToKey later turns it into "soybean", which is not
            // rewritten either.
            if (text.Equals("soybean"))
                text = "soybeans";
            crop = FindCrop(text);
            //First try and find an exact match
            if (crop == null)
            {
                // Second attempt drops everything from the first '(' on. For example, "Wheat
                // (Durum)" lowercases to "wheat (durum)" and is retried as "wheat".
                text = NameToKey(text);
                crop = FindCrop(text);
            }

            if (crop == null)                           //No hit, try a few tricks
            {
                // This test sees the text as NameToKey left it. So "Grain Corn (Wet)" arrives here
                // as "grain corn" and is retried as "corn", and the six removed characters are
                // "grain " including its space.
                if (text.StartsWith("grain ", StringComparison.OrdinalIgnoreCase)) //Some crops have grain tacked on by the display software
                {
                    text = text.Substring(6);
                    crop = FindCrop(text);
                }
            }

            if (crop != null)
            {
                return crop;
            }
            return null;
        }

        /// <summary>
        /// Same three-step lookup as TextToGSCrop, but returns the entry's legacy tag. A miss
        /// returns 0, which is also the tag of "None", so a caller cannot tell unknown text from an
        /// explicit "None".
        /// </summary>
        public int TextToLegacyID(String text)
        {
            gsCrop crop = null;
            text = text.ToLower();
            if (text.Equals("soybean"))
                text = "soybeans";

            //First try and find an exact match
            crop = FindCrop(text);
            if (crop == null)
            {
                text = NameToKey(text);
                crop = FindCrop(text);
            }

            if (crop == null)                           //No hit, try a few tricks
            {
                if (text.StartsWith("grain ", StringComparison.OrdinalIgnoreCase)) //Some crops have grain tacked on by the display software
                {
                    text = text.Substring(6);
                    crop = FindCrop(text);
                }
            }

            if (crop != null)
            {
                return crop.Tag;
            }
            return 0;
        }

        /// <summary>
        /// Same three-step lookup, returning the display id instead. A miss returns 0, the same id
        /// that both "None" and "No Crop present" carry.
        /// </summary>
        public int TextToGS2ID(String text)
        {
            gsCrop crop = null;
            text = text.ToLower();
            if (text.Equals("soybean"))
                text = "soybeans";

            //First try and find an exact match
            crop = FindCrop(text);
            if (crop == null)
            {
                text = NameToKey(text);
                crop = FindCrop(text);
            }

            if (crop == null)                           //No hit, try a few tricks
            {
                if (text.StartsWith("grain ", StringComparison.OrdinalIgnoreCase)) //Some crops have grain tacked on by the display software
                {
                    text = text.Substring(6);
                    crop = FindCrop(text);
                }
            }

            if (crop != null)
            {
                return crop.GS2ID;
            }
            return 0;
        }

        /// <summary>
        /// Linear scan comparing the key against each entry's Key, not its Name, with an ordinal
        /// case-insensitive comparison. Returns the first hit in insertion order, or null. Each
        /// public lookup may run this up to three times over the 170 entries.
        /// </summary>
        private gsCrop FindCrop(string key)
        {
            foreach (gsCrop crop in _crops)
            {
                if (crop.Key.Equals(key,StringComparison.OrdinalIgnoreCase))
                {
                    return crop;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the entry, then checks its key against every existing key. On a clash the new
        /// entry's key is replaced by its full Name, so the earlier entry keeps the shared key.
        /// Reaching the later entry then takes text equal to its full name. This comparison is
        /// ordinal and case-sensitive, unlike FindCrop, so keys differing only in case are both
        /// kept and FindCrop returns the earlier one.
        /// </summary>
        private void AddCrop(int tag, int gs2ID, string name)
        {
            gsCrop xCrop = new gsCrop(name, tag, gs2ID);

            foreach (gsCrop crop in _crops)
            {
                if (crop.Key.Equals(xCrop.Key)) //If it is found, we co-opt the name field into the key
                {
                    xCrop.Key = xCrop.Name;
                    // One clash is enough; the replacement key is not itself checked against other
                    // keys.
                    break;
                }
            }
            _crops.Add(xCrop);
        }

        /// <summary>
        /// Cuts the text at its first '(' and trims what is left. Text without '(' is returned
        /// unchanged and untrimmed. For example, "peas(black-eyed)" becomes "peas" and "wheat
        /// (durum)" becomes "wheat".
        /// </summary>
        private string NameToKey(string name)
        {
            string result = name;
            int index = result.IndexOf('(');       //We will want to search with a stripped name fitst
            if (index >= 0)
            {
                result = result.Substring(0, index);
                result = result.Trim();
            }
            return result;
        }

    }
}

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Reads grain logs from GS2 target streams
    /// </summary>
    class RCDGrainImport: IRCDHarvestImport
    {
        #region Private Static Fields

        //service provider "shortcuts"
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

        #endregion Private Static Fields

        #region Private Fields

        /// <summary>
        /// Settings as text; the same collection instance is passed to every RCDGrainFile built in
        /// ValidateFolder. Values are always strings, including the true/false flags and the delay
        /// counts.
        /// </summary>
        private NameValueCollection _parameters = null;
        /// <summary>
        /// Log streams from the latest ValidateFolder call. The field is replaced on each call and
        /// left as it was if the factory or model throws before GetStreams returns.
        /// </summary>
        private IList<IRcdStream> _streams = null;
        private string _providerName = "GreenStar 2";
        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public RCDGrainImport()
        {
            // Makes the assembly's directory the process-wide current directory, so later relative
            // paths in this process resolve there. Any exception is only written to debug output
            // and the constructor still completes. If ReadParameters throws, the CreateParameters
            // defaults stay in place. If the directory step throws, CreateParameters never runs
            // and Parameters is null.
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                String AssemblyPath = Path.GetDirectoryName(a.Location);
                if (Directory.Exists(AssemblyPath))
                {
                    System.Environment.CurrentDirectory = AssemblyPath;
                }
                // CreateParameters must run before ReadParameters, which calls Set on the
                // collection it creates.
                CreateParameters();
                ReadParameters();
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }
        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets the Parameters.
        /// </summary>
        public NameValueCollection Parameters
        {
            // Returns the live collection, so edits made through it are exactly what
            // SaveParameters later writes.
            get { return _parameters; }
        }

        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Initialize the way that we read the Registry
        /// </summary>
        private void CreateParameters()
        {
            _parameters = new NameValueCollection();
            // Seven settings with their defaults. The flags hold "true"/"false" and the delays
            // hold whole numbers, all stored as text.
            _parameters.Add("UseStatusTransitionFilter", "false");
            _parameters.Add("StatusOnTransitionDelay", "4");
            _parameters.Add("StatusOffTransitionDelay", "4");
            _parameters.Add("OverrideYieldDelay", "14");
            _parameters.Add("OverrideMoistureDelay", "14");
            _parameters.Add("MergeRegions", "true");
            // ReadParameters falls back to this same default when the registry holds no value.
            _parameters.Add("IgnoreLoads", "true");
        }

        /// <summary>
        /// Read in the settings from the Registry
        /// We need an initial value because we don't know what paramtters a user will use
        /// until he sees them in the Device Loader dialog.
        /// </summary>
        public void ReadParameters()
        {
            // CreateSubKey opens the key, creating it if absent, so on a first run every GetValue
            // returns its fallback. Registry values come back as objects, and ToString turns a
            // stored DWORD 4 into "4".
            RegistryKey parms = Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport");
            _parameters.Set("UseStatusTransitionFilter", parms.GetValue("UseStatusTransitionFilter", "false").ToString());
            _parameters.Set("StatusOnTransitionDelay", parms.GetValue("StatusOnTransitionDelay", "4").ToString());
            _parameters.Set("StatusOffTransitionDelay", parms.GetValue("StatusOffTransitionDelay", "4").ToString());
            _parameters.Set("OverrideYieldDelay", parms.GetValue("OverrideYieldDelay", "14").ToString());
            _parameters.Set("OverrideMoistureDelay", parms.GetValue("OverrideMoistureDelay", "14").ToString());
            _parameters.Set("MergeRegions", parms.GetValue("MergeRegions", "true").ToString());
            // The fallback is the "true" set in CreateParameters.
            _parameters.Set("IgnoreLoads", parms.GetValue("IgnoreLoads", "true").ToString());
            parms.Close();
        }

        /// <summary>
        /// Save the settings in the Registry
        /// </summary>
        public void SaveParameters()
        {
            // Writes all seven settings under the same key ReadParameters uses, each as a string
            // value. A later ReadParameters therefore restores what was saved here. The values are
            // whatever the live collection holds at call time.
            RegistryKey parms = Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport");
            parms.SetValue("UseStatusTransitionFilter", _parameters.Get("UseStatusTransitionFilter"));
            parms.SetValue("StatusOnTransitionDelay", _parameters.Get("StatusOnTransitionDelay"));
            parms.SetValue("StatusOffTransitionDelay", _parameters.Get("StatusOffTransitionDelay"));
            parms.SetValue("OverrideYieldDelay", _parameters.Get("OverrideYieldDelay"));
            parms.SetValue("OverrideMoistureDelay", _parameters.Get("OverrideMoistureDelay"));
            parms.SetValue("MergeRegions", _parameters.Get("MergeRegions"));
            parms.SetValue("IgnoreLoads", _parameters.Get("IgnoreLoads"));
            parms.Close();
        }

        /// This is a legacy method that reads the drop-down dialog content and creates user device properties
        /// both for processing and for the Files dialog.
        public bool LoadDeviceProperties(IfoDeviceLoader loader)
        {
            // Registers thirteen device properties, each with an empty default, then seven columns
            // for the Files dialog. Column widths range from 70 to 120; Size and Season are
            // right-aligned and the rest left-aligned. Always returns true, and anything the
            // loader throws goes to the caller.
            loader.AddDeviceProperty("SerialNumber", "SerialNumber", "");
            loader.AddDeviceProperty("Commodity", "Commodity", "");
            loader.AddDeviceProperty("Grower", "Grower", "");
            loader.AddDeviceProperty("Farm","Farm","");
            loader.AddDeviceProperty("Field", "Field", "");
            loader.AddDeviceProperty("Variety", "Variety", "");
            loader.AddDeviceProperty("GrainCalibration", "GrainCalibration", "");
            loader.AddDeviceProperty("MoistureCalibration", "MoistureCalibration", "");

            loader.AddDeviceProperty("Load", "Load", "");
            loader.AddDeviceProperty("LoadNumber", "LoadNumber", "");
            loader.AddDeviceProperty("LoadVar", "LoadVar", "");
            loader.AddDeviceProperty("Filename", "Filename", "");
            loader.AddDeviceProperty("Destination", "Destination", "");

            loader.AddFilesProperty("Grower", "Grower", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Farm", "Farm", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Field", "Field", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Task", "Task", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Date", "Date", 80, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Size", "Size", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);
            loader.AddFilesProperty("Season", "Season", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);
            return true;
        }

        /**
         * This method examines the provided folder, reading appropriate data, and creating the device files collection.
         */
        public bool ValidateFolder(IfoDeviceLoader loader, string folder, IfoCallBack callback)
        {
            // Opens the card model from the RCD subfolder with the fixed host id and asks only for
            // log streams. Each stream becomes an RCDGrainFile sharing the settings and is added
            // to the device's file list if IsValid; the list is not cleared first. Returns false
            // only when something outside the per-file try throws. A null stream list, an empty
            // card and a user cancel all return true.
            try
            {
                // The path is built by plain concatenation, so a folder of "C:\Card" opens
                // "C:\Card\RCD".
                GS2ModelFactory factory = GS2ModelFactory.Create(folder + @"\RCD", _hostID);
                var model = factory.CreateCardModel();

                _streams = model.GetStreams(TargetStreamType.Log);
                // A null list skips progress reporting entirely and still reports success.
                if (_streams != null)
                {
                    if (callback != null)
                        callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, _streams.Count);
                    // count goes straight to Progress before each file is built, so with 3 streams
                    // it reports 1, 2 and 3 against a maximum of 3.
                    double count = 0;
                    DateTime t1 = DateTime.Now;
                    // The cast to ILogStream throws for a non-log stream. That exception is caught
                    // by the outer handler, which ends the scan early and fails it.
                    foreach (ILogStream stream in _streams)
                    {
                        count += 1;
                        // A false return from Progress stops the loop. Files already added stay in
                        // the list, EndProgress still runs and the method returns true.
                        if ((callback != null) && (!callback.Progress(count)))
                        {
                            break;
                        }
                        // An exception from one stream is logged with that stream's name and the
                        // loop moves on, so one bad log costs only its own file.
                        try                 //Protect against unhandled exceptions from indivdual files
                        {
                            RCDGrainFile file = new RCDGrainFile(stream, _parameters);
                            // Files that are not valid are dropped without any debug message.
                            if (file.IsValid) loader.Device.Files.Add(file);
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Debug.WriteLine("Failed File:  " + stream.Name.ToString() + "  " + e.Message);
                        }
                    }
                    // The logged time covers the whole loop, including files that threw and were
                    // skipped.
                    DateTime t2 = DateTime.Now;
                    System.Diagnostics.Debug.WriteLine(string.Format("GS2 Yield Scan: {0:F2} seconds", t2.Subtract(t1).TotalSeconds));
                    if (callback != null) callback.EndProgress();
                }
            }
            catch (Exception e)             //Something Fundamental is going on.
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
                return false;
            }
            // True when the card was scanned, also when no files were found.
            return true;
        }

        /// <summary>
        /// This method reads in the files, using the model object, and the technique prescribed
        /// in the RCD Managed API
        /// </summary>
        public bool ReadFiles(IfoSummaryLoader loader, IfoFiles files, IfoCallBack callback)
        {
            // Reads every selected file in collection order. index counts only selected files, so
            // each file gets its own 100-unit slice of one percent-mode progress bar. Stops at the
            // first Read that returns false and returns false. Returns true when all reads succeed
            // or nothing is selected.
            int index = 0;
            int count = 0;
            // Each entry is cast to RCDGrainFile, so a collection holding any other type throws
            // InvalidCastException here.
            foreach (RCDGrainFile fFile in files)
            {
                if (fFile.Selected) count++; //add to the amount of progress we want to get to.
            }

            // With 3 selected files the range is 0 to 300 and the second file starts at 100; with
            // none selected the range is 0 to 0.
            if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, count*100);

            bool bOk = true;
            // One unit factory is created by name here and shared by every file read in this call.
            ImpsUOMFactory UOMf = (ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
            foreach (RCDGrainFile fFile in files)
            {
                if (fFile.Selected)
                {
                    // The loader is cast to IfoSummaryLoader3, so a loader lacking that interface
                    // throws InvalidCastException, which nothing here catches. index * 100 is the
                    // file's starting offset on the progress bar.
                    bOk = fFile.Read(UOMf, (IfoSummaryLoader3)loader, callback, index * 100);
                    index++;
                }
                // This check runs for every entry, but only a selected file's Read changes bOk, so
                // the loop ends right after the file that failed.
                if (!bOk) break;
            }

            if (callback != null) callback.EndProgress();
            return bOk;
        }
        #endregion Public Methods
    }
}

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Reads applications from RCD target streams
    /// </summary>
    class RCDAppImport
    {
        #region Private Static Fields

        //service provider "shortcuts"
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

        #endregion Private Static Fields

        #region Private Fields

        /// <summary>
        /// Nothing in this class assigns this field, so Parameters returns null and every
        /// RCDAppFile is built with null settings.
        /// </summary>
        private NameValueCollection _parameters = null;
        private IList<IRcdStream> _streams = null;
        private string _providerName = "GreenStar 2";
        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public RCDAppImport()
        {
            // Only moves the current directory to the assembly's folder; unlike the grain
            // importer, it builds no settings and reads nothing from the registry.
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                String AssemblyPath = Path.GetDirectoryName(a.Location);
                if (Directory.Exists(AssemblyPath))
                {
                    System.Environment.CurrentDirectory = AssemblyPath;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }
        #endregion Public Constructors


        #region Public Properties

        /// <summary>
        /// Gets the Parameters.
        /// </summary>
        public NameValueCollection Parameters
        {
            get { return _parameters; }
        }

        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Read in the settings from the Registry
        /// We need an initial value because we don't know what paramtters a user will use
        /// until he sees them in the Device Loader dialog.
        /// </summary>
        public void ReadParameters()
        {
            // Creates or opens the same GrainImport key the grain importer uses and closes it
            // without reading any value. The only effect is that the key exists afterwards.
            RegistryKey parms = Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport");
            parms.Close();
        }

        /// <summary>
        /// Save the settings in the Registry
        /// </summary>
        public void SaveParameters()
        {
            // Writes nothing; it creates the key if missing and closes it again.
            RegistryKey parms = Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport");
            parms.Close();
        }

        /**
         * This method examines the provided folder, reading appropriate data, and creating the device files collection.
         */
        public bool ValidateFolder(IfoDeviceLoader loader, string folder, IfoCallBack callback)
        {
            // Same scan as the grain importer: RCD subfolder, log streams only, one progress step
            // per stream, and a cancel keeps added files and returns true. Returns false when the
            // factory, the model or any RCDAppFile throws.
            try
            {
                GS2ModelFactory factory = GS2ModelFactory.Create(folder + @"\RCD", _hostID);
                var model = factory.CreateCardModel();

                _streams = model.GetStreams(TargetStreamType.Log);
                if (_streams != null)
                {
                    if (callback != null)
                        callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, _streams.Count);
                    double count = 0;
                    // There is no per-file try here, so one failing RCDAppFile ends the whole scan
                    // through the outer catch, which fails it. Files added before it are kept.
                    foreach (ILogStream stream in _streams)
                    {
                        count += 1;
                        if ((callback != null) && (!callback.Progress(count)))
                        {
                            break;
                        }
                        RCDAppFile file = new RCDAppFile(stream, _parameters);
                        if (file.IsValid) loader.Device.Files.Add(file);
                    }
                    if (callback != null) callback.EndProgress();
                }
            }
            catch (Exception e)             //Some other exceptions would be of a fundamental nature
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        #endregion Public Methods
    }

}
