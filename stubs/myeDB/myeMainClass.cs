// Stand-in for the accounting system's COM import server (myeDB.myeMainClass), which can't be had
// here. It holds only the members that MikroConsoleApp calls; a Windows build references the real
// COM type library instead of this project.
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace myeDB
{
    public class myeMainClass
    {
        private bool isLogged = false;

        /// <summary>
        /// Returns -1 for a login it takes; an empty user name or password is refused with 8.
        /// </summary>
        public int LogIn(string database, int year, string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return 8;
            }
            isLogged = true;
            return -1;
        }

        public int ImportXML2(string input, string output)
        {
            return EvrakImportXML2(input, "", output);
        }

        /// <summary>
        /// Returns 5 for a missing input and -1 for one that isn't well-formed XML; otherwise writes
        /// one Record element, with its position, for each child of the input's root, and returns 0.
        /// </summary>
        public int EvrakImportXML2(string input, string second, string output)
        {
            if (!File.Exists(input))
            {
                return 5;
            }
            XDocument document;
            try
            {
                document = XDocument.Load(input);
            }
            catch (XmlException)
            {
                return -1;
            }
            int position = 0;
            new XElement("Result", document.Root.Elements().Select(record => new XElement("Record", new XAttribute("Position", ++position)))).Save(output);
            return 0;
        }

        /// <summary>
        /// Returns -1 after a login that it took, else 0.
        /// </summary>
        public int LogOff()
        {
            int result = isLogged ? -1 : 0;
            isLogged = false;
            return result;
        }
    }
}
