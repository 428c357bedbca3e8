/*
 * Writes an object of type T to an XML file and reads one back with XmlSerializer, reporting
 * success as a Boolean. Each operation has an overload that returns the exception message through
 * a ref string and one that discards it. Exceptions raised inside the try blocks are caught and
 * turned into false with the message set.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace caltatra.UwpDevTools.Serializer
{
    public static class XML
    {
        public static Boolean SaveToXML<T>(string _xmlFilePath, T _serializable, ref string _errorMessage)
        {
            Stream fs = null;
            XmlWriter writer = null;
            Boolean result = false;
            // The message is cleared first, so a successful call leaves it empty.
            _errorMessage = "";

            // FileMode.Create overwrites an existing file, so a serialization error after opening
            // can leave it truncated or partly written.
            try
            {
                //Serialisierungsobjekt erzeugen
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                //Konfigurationsobjekt zum schreiben der XML-Datei erzeugen
                fs = new FileStream(_xmlFilePath, FileMode.Create);
                XmlWriterSettings settings = new XmlWriterSettings();
                // The file is written as UTF-16 (Encoding.Unicode), not UTF-8.
                settings.Encoding = Encoding.Unicode;
                //Writer schreibt die XML-Datei im spezifizierten Format
                writer = XmlWriter.Create(fs, settings);
                //die XML-Datei enthält nur die serialisieren Objekte
                serializer.Serialize(writer, _serializable);
                result = true;
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                result = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// The error text is discarded; only the Boolean reaches the caller.
        /// </summary>
        public static Boolean SaveToXML<T>(string _xmlFilePath, T _serializable)
        {
            string errorMessage = "";
            return SaveToXML(_xmlFilePath, _serializable, ref errorMessage);
        }

        public static Boolean LoadFromXML<T>(string _xmlFilePath, ref T _settings, ref string _errorMessage)
        {
            // These early returns come before _errorMessage is reset, so the caller's previous
            // message stays as it was.
            if (String.IsNullOrEmpty(_xmlFilePath))
            {
                return false;
            }
            if (!caltatra.UwpDevTools.Files.FilesFunctions.Exists(_xmlFilePath))
            {
                return false;
            }
            XmlSerializer xmlSerializer = null;
            XmlReader reader = null;
            Boolean result = false;
            _errorMessage = "";
            try
            {
                xmlSerializer = new XmlSerializer(typeof(T));
                // The using block closes the stream on every path. A zero-length file leaves
                // result false, _settings unchanged and no message.
                using (Stream fs = new FileStream(_xmlFilePath, FileMode.Open, FileAccess.Read)) {
                    //prüfen ob es sich um ein leeres File handelt, wenn Ja -> nicht deserialisieren
                    if (fs.Length > 0)
                    {
                        reader = XmlReader.Create(fs);
                        _settings = (T)xmlSerializer.Deserialize(reader);
                        // _settings has already been overwritten when the deserializer yields
                        // null, yet the call still reports false.
                        if (_settings == null)
                        {
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // If Deserialize throws, the assignment never happens and _settings keeps its
                // earlier value.
                result = false;
                _errorMessage = e.Message;
            }
            return result;
        }

        public static Boolean LoadFromXML<T>(string _xmlFilePath, ref T _settings)
        {
            string errorMessage = "";
            return LoadFromXML(_xmlFilePath, ref _settings, ref errorMessage);
        }
    }
}
