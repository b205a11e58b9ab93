/*
 * Static logger that appends each Debug, Error or Trace entry to a per-day text file under Pfad
 * and also mirrors it into in-memory collections. Each public method opens the day's file inside
 * the shared lock and hands the open writer to Log. Log first records the entry in memory through
 * Logbuilder and SessionLogBuilder, then writes it to the file. Failures at any stage are not
 * rethrown; their exception text goes to InternMessageList instead. Trace entries are produced
 * only while LogTrace is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarbeNia.Services
{
    public static class Logwrite
    {
        /// <summary>
        /// Held while the file is open and while the collections are updated, so entries written
        /// from several threads never interleave within one file or list.
        /// </summary>
        private static readonly object _syncObject = new object();
        
        public static bool LogTrace { get; set; } = false;
        
        /// <summary>
        /// Folder for the daily files. It is not created here: if it is missing, File.AppendText
        /// throws, the entry is neither written nor added to the in-memory lists, and only the
        /// exception text reaches InternMessageList.
        /// </summary>
        public static String Pfad { get; set; } = @"C:\Users\Benutzer\AppData\Roaming\Dortatix\JTLStockAssessment\log";
        
        public static System.Collections.ObjectModel.ObservableCollection<string> DebugLst { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();
        
        public static System.Collections.ObjectModel.ObservableCollection<string> ErrorLst { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();
        
        public static System.Collections.ObjectModel.ObservableCollection<string> TraceLst { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();
        
        /// <summary>
        /// Running text of all entries, each as "HH:mm:ss type : msg" plus a newline; this class
        /// only ever appends to it.
        /// </summary>
        public static StringBuilder LogString { get; set; } = new StringBuilder();

        /// <summary>
        /// Receives exception text from failed logging attempts, because the logger cannot report
        /// its own failures through the file.
        /// </summary>
        public static List<string> InternMessageList { get; set; } = new List<string>();

        public static void Debug(String msg)
        {
            try
            {
                lock (_syncObject) 
                {
                    // The file name is the current date formatted as dd.MM.yyyy plus ".txt". A new
                    // file therefore starts with the first entry after midnight, and files from
                    // earlier days are left untouched.
                    using (StreamWriter txtWriter = File.AppendText(Path.Combine(Logwrite.Pfad, DateTime.Now.ToString("dd.MM.yyyy")) + ".txt"))
                    {
                        Logwrite.Log(msg, "Debug", txtWriter);
                    }
                }
            }
            catch (Exception ex)
            {
                lock (_syncObject) InternMessageList.Add(ex.ToString());                
            }
        }

        public static void Error(string msg)
        {
            try
            {
                lock (_syncObject)
                {
                    using (StreamWriter txtWriter = File.AppendText(Path.Combine(Logwrite.Pfad, DateTime.Now.ToString("dd.MM.yyyy")) + ".txt"))
                    {
                        Logwrite.Log(msg, "Error", txtWriter);
                    }
                }
            }
            catch (Exception ex)
            {
                lock (_syncObject) InternMessageList.Add(ex.ToString());
            }
        }

        public static void Error(Exception ex)
        {
            try
            {
                lock (_syncObject) 
                {
                    using (StreamWriter txtWriter = File.AppendText(Path.Combine(Logwrite.Pfad, DateTime.Now.ToString("dd.MM.yyyy")) + ".txt"))
                    {
                        Logwrite.Log(ex.ToString(), "Exception", txtWriter);
                    }
                }
            }
            catch (Exception)
            {
                // Stores the exception that was meant to be logged rather than the I/O failure, so
                // the original error is kept even when the file cannot be opened.
                lock (_syncObject) InternMessageList.Add(ex.ToString());
            }
        }

        public static void Trace(String msg)
        {
            // With tracing off the call does nothing at all: no file line and no in-memory entry.
            if (LogTrace == true)
            {
                try
                {
                    lock (_syncObject)
                    {
                        using (StreamWriter txtWriter = File.AppendText(Path.Combine(Logwrite.Pfad, DateTime.Now.ToString("dd.MM.yyyy")) + ".txt"))
                        {
                            Logwrite.Log(msg, "Trace", txtWriter);
                        }
                    }
                }
                catch (Exception ex)
                {

                    lock (_syncObject) InternMessageList.Add(ex.ToString());
                }
            }
        }

        private static void Log(string msg, string level, TextWriter txtWriter)
        {
            try
            {
                // The in-memory entry is added before the file is written, so it exists even if
                // one of the writes below fails.
                Logbuilder(msg, level);

                txtWriter.Write(level + " : ");
                // File lines use the culture-dependent long time and date formats, giving "level :
                // time date : msg" followed by an empty line. The in-memory copies use the fixed
                // HH:mm:ss form instead.
                txtWriter.Write("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                txtWriter.Write(" : ");
                txtWriter.WriteLine("{0}", msg);
                txtWriter.WriteLine();
            }
            catch (Exception ex)
            {
                InternMessageList.Add(ex.ToString());
            }
        }

        private static void Logbuilder(String msg, String type)
        {
            String time = DateTime.Now.ToString("HH:mm:ss");
            try
            {
                // The collection add runs first. If it throws, for example from a
                // CollectionChanged handler running inside the lock, LogString is not appended for
                // that entry.
                Logwrite.SessionLogBuilder(time, msg, type);
                Logwrite.LogString.AppendFormat("{0} {1} : {2} \n", time, type, msg);
            }
            catch (Exception ex)
            {
                InternMessageList.Add(ex.ToString());
            }
        }

        private static void SessionLogBuilder(String time, String msg, String type)
        {
            // Error and Exception share ErrorLst, Trace goes to TraceLst, and Debug as well as any
            // unrecognized type goes to DebugLst.
            switch (type)
            {
                case "Error":
                case "Exception":
                    {
                        Logwrite.ErrorLst.Add(time + " " + type + " : " + msg + " \n");
                        break;
                    }
                case "Debug":
                    {
                        Logwrite.DebugLst.Add(time + " " + type + " : " + msg + " \n");
                        break;
                    }
                case "Trace":
                    {
                        Logwrite.TraceLst.Add(time + " " + type + " : " + msg + " \n");
                        break;
                    }
                default:
                    {
                        Logwrite.DebugLst.Add(time + " " + type + " : " + msg + " \n");
                        break;
                    }
            }
        }
    }
}
