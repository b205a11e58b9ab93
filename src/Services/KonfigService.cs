/*
 * Reads and writes the program's JSON configuration file GarbeNia.konfig.json in the folder given
 * by RootPath; only the Drucker value of a Konfig is exchanged. Both methods reset LastError at
 * the start, report success as a bool and put the failure text into LastError. Caught exceptions
 * are logged through Logwrite and not rethrown.
 */
using Newtonsoft.Json;
using GarbeNia.Models;
using System;
using System.IO;
using System.Text;

namespace GarbeNia.Services
{
    public class KonfigService
    {
        public string LastError { get; set; } = null;

        /// <summary>
        /// Must be set before either method is called. A null value makes Path.Combine throw, which
        /// is caught and reported as failure.
        /// </summary>
        public static string RootPath;

        /// <summary>
        /// Die Konfig des Programs wird eingelesen.
        /// </summary>
        public bool ReadConfig(out string drucker)
        {
            LastError = null;
            // Callers get an empty string on every failure path.
            drucker = "";

            try
            {
                string path = Path.Combine(RootPath, "GarbeNia.konfig.json");
                // A missing file is reported as failure with a message, but it is not written to
                // the log.
                if (!File.Exists(path))
                {
                    LastError = "Konfig Datei nicht gefunden!";
                    return false;
                }

                Konfig konfig = JsonConvert.DeserializeObject<Konfig>(File.ReadAllText(path, Encoding.UTF8));
                // Deserialization can return null instead of throwing, for example for a file
                // holding only the JSON literal null.
                if (konfig != null)
                {
                    drucker = konfig.Drucker;
                    return true;
                }
                else
                {
                    LastError = "Konfig leer";
                    Logwrite.Error("Konfig leer");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Logwrite.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Die Program Konfig schreiben. Falls die Datei nicht
        /// existiert wird sie erstellt.
        /// </summary>
        public bool WriteConfig(string drucker)
        {
            LastError = null;

            try
            {
                string path = Path.Combine(RootPath, "GarbeNia.konfig.json");

                Konfig konfig = new Konfig();
                konfig.Drucker = drucker;

                // A StreamWriter created from a path alone overwrites an existing file or creates
                // a missing one, writing UTF-8.
                using (StreamWriter writer = new StreamWriter(path))
                {
                    writer.WriteLine(format_json(JsonConvert.SerializeObject(konfig)));
                    writer.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Logwrite.Error(ex);
                return false;
            }
        }

        static string format_json(string json)
        {
            // Round-trips the compact serializer output through a dynamic object only so it can be
            // re-serialized indented.
            dynamic parsedJson = JsonConvert.DeserializeObject(json);
            return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
        }
    }
}
