/*
 * Holds one machine record as plain strings: name, serial number, identifier and raw XML. Fields
 * default to empty strings; the four-argument constructor and the setters store values without any
 * checks, so nulls are kept exactly as given.
 */
namespace TorraNor.FODDs.eicFOD 
{
    public class eicMachine
    {
        private string _name = string.Empty;
        private string _serialNumber = string.Empty;
        private string _id = string.Empty;
        /// <summary>
        /// Raw XML text, stored without parsing.
        /// </summary>
        private string _xml = string.Empty;

        public eicMachine()
        {
        }

        public eicMachine(string name, string serialNumber, string id, string xml)
        {
            _name = name;
            _serialNumber = serialNumber;
            _id = id;
            _xml = xml;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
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
    }
}
