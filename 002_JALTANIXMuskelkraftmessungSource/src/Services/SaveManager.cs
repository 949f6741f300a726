/*
 * Persists a Patient and its reports as XML with XmlSerializer and reads it back.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using JALTANIX.Muskelkraftmessung.Sources.Model;

namespace JALTANIX.Muskelkraftmessung.Sources.Services
{
    public class SaveManager
    {
        public static bool PatientExists(string path)
        {
            return File.Exists(path);
        }

        public static void Save(string path, Patient patient)
        {
            XmlSerializer serialize = new XmlSerializer(typeof(Patient));
            // StreamWriter creates the file or overwrites an existing one.
            TextWriter writer = new StreamWriter(path);
            serialize.Serialize(writer, patient);
            writer.Close();
        }

        public static Patient Load(string path)
        {
            try
            {
                // A missing file is not an error: the caller gets a new Patient with the
                // constructor defaults.
                if (!PatientExists(path))
                    return new Patient();

                XmlSerializer infoSerialize = new XmlSerializer(typeof(Patient));
                using (FileStream fileStream = new FileStream(path, FileMode.Open))
                {
                    Patient patient = (Patient)infoSerialize.Deserialize(fileStream);
                    fileStream.Close();
                    return patient;
                }
            }
            catch(InvalidOperationException ex)
            {
                // XmlSerializer reports malformed content as InvalidOperationException; it is
                // logged and replaced by an Exception whose message is the fixed text
                // InvalidMKMFile, without the original attached as an inner exception. Other
                // exceptions, such as I/O errors, pass through unchanged.
                Console.WriteLine(ex);
                throw new Exception("InvalidMKMFile");
            }
        }
    }
}
