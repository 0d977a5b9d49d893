/*
 * Loads the player's stored characters from Engine\persons.dll under the current directory, read
 * as an XML-serialized List<Person>. A missing or zero-length file leaves List as an empty list.
 * XML that cannot be deserialized lets the XmlSerializer exception leave the constructor, after
 * the finally block closes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace gclient.Classes
{
    /// <summary>
    /// A character of the player's: Login and Password are stored encrypted with Crypt.
    /// </summary>
    public class Person
    {
        public string Login;
        public string Password;
    }

    public class PersonManager
    {
        public List<Person> List = new List<Person>();

        public PersonManager()
        {
            string path = Environment.CurrentDirectory + "\\Engine\\persons.dll";
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                return;
            FileStream file = new FileStream(path, FileMode.Open);
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<Person>));
                List = (List<Person>)ser.Deserialize(file);
            }
            finally { file.Close(); }
        }
    }
}
