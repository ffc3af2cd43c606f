/*
 * Holds one guidance record as plain strings: name, identifier, raw XML, type and the identifier
 * of the field it belongs to. Every field starts as an empty string and is replaced only by the
 * constructor or the setters. Nothing is validated or parsed, so a null passed in is stored and
 * later returned as null.
 */
using System;

namespace TorraNor.FODDs.eicFOD
{
    public class eicGuidance
    {
        private string _name = string.Empty;
        private string _id = string.Empty;
        /// <summary>
        /// Kept as unparsed text; nothing in this class reads its content.
        /// </summary>
        private string _xml = string.Empty;
        private string _type = string.Empty;
        private string _fieldID = string.Empty;

        public eicGuidance()
        {
        }

        public eicGuidance(string name, string id, string xml, string type, string fieldID)
        {
            _name = name;
            _id = id;
            _xml = xml;
            _type = type;
            _fieldID = fieldID;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string XML
        {
            get { return _xml; }
            set { _xml = value; }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string FieldID
        {
            get { return _fieldID; }
            set { _fieldID = value; }
        }
    }
}
