/*
 * Loads a list of machine entries (server, domain, user, password, event paths) from an XML file
 * and can write them back with plain passwords turned into encrypted ones. The constructor fixes
 * the file path and whether stored passwords are already encrypted. GetMachines and
 * EncryptMachines both go through LoadMachines, which returns null instead of throwing when the
 * file is missing or unreadable. EncryptMachines passes the loaded list to SaveToFile, which
 * writes a side file. A reader for a comma-and-hash text format is also kept, with password
 * handling driven by the encrypt flag and the encrypted setting.
 */
using System;
using System.Collections.Generic;
using BelraLia.Logging.Extended;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using CYRINO.Common.XML;

namespace MagicEvtFrx
{
    public class MachinesFileManager
    {
        string _file = string.Empty;
        /// <summary>
        /// Tells the text reader whether the password column holds ProtectData ciphertext to
        /// decrypt or plain text to take as is.
        /// </summary>
        private bool _isEncrypted = true;
        

        public MachinesFileManager(string file, bool isEncrypted)
        {
            _file = file;
            _isEncrypted = isEncrypted;
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be parsed, so callers must check before
        /// iterating.
        /// </summary>
        public List<Config.MachineItem> GetMachines()
        {
            return LoadMachines(false);
        }

       /// <summary>
       /// Returns false only when loading failed; the source file itself is never rewritten.
       /// </summary>
       public bool EncryptMachines()
        {
            var machines = LoadMachines(true);
            if (machines == null)
                return false;

            // Output goes to a side file named after the source with ".enc" appended, for example
            // "machines.xml.enc": the same machines list with every password encrypted, which
            // can be used as MachinesListFile. An existing side file is overwritten.
            SaveToFile(machines, _file + ".enc", true);
            return true;
        }


       /// <summary>
       /// With encrypt, each machine whose password is still plain is marked Encrypted and gets
       /// its password set again, which the setter stores encrypted; encrypted ones stay as they are.
       /// </summary>
       public static void SaveToFile(List<Config.MachineItem> machines, string file, bool encrypt)
       {
           foreach (var machine in machines)
           {
               if (encrypt && !machine.Encrypted)
               {
                   string password = machine.Password;
                   machine.Encrypted = true;
                   machine.Password = password;
               }
           }
           // The list is written after the loop, so the file carries the updated Encrypted flags
           // and passwords; the caller's items are also changed in place.
           ObjectXMLSerializer<List<Config.MachineItem>>.Save(machines, file);
       }

        private List<Config.MachineItem> LoadMachines (bool encrypt)
        {
            List<Config.MachineItem> machines = null;
            
            // Any exception is swallowed and becomes a null result; the XML loader logs its own
            // failures first.
            try
            {
                machines = LoadMachinesFromXml(encrypt);
            }
            catch (Exception) 
            {
            }

            return machines;
        }


        /// <summary>
        /// Each data line looks like "srv1,CORP,admin,secret#Application": four comma fields, then
        /// event paths after a '#'.
        /// </summary>
        private List<Config.MachineItem> LoadMachinesFromText(bool encrypt)
        {

            if (!File.Exists(_file))
            {

                ExtendedLogger.Write(String.Format("Error: File {0} doesn't exist", _file), EventLogEntryType.Error);
                return null;
            }
            List<Config.MachineItem> machines = new List<Config.MachineItem>();
          
            using (StreamReader sr = new StreamReader(_file))
            {
                string line;
                string[] values=null;
                string[] parts=null;
                string password =null;
                while ((line = sr.ReadLine()) != null)
                {
                    // Lines starting with '#' are comments and skipped.
                    if (!line.StartsWith("#"))
                    {
                        // Only the text between the first and second '#' becomes EventPaths. A
                        // data line without a '#' or with fewer than four comma fields makes the
                        // indexing below throw.
                        parts = line.Split(new char[] { '#' });
                        values = parts[0].Split(new char[] { ',' });
                        // With encrypt the field is read as plain text and encrypted; otherwise
                        // _isEncrypted chooses between decrypting it and taking it unchanged.
                        if (encrypt)
                        {
                            password = ProtectData.EncryptString(values[3]);
                        }
                        else
                        {
                            if (_isEncrypted)
                            {
                                password = ProtectData.DecryptString(values[3]);
                            }
                            else
                            {
                                password = values[3];
                            }
                            
                        }
                        
                        Config.MachineItem machine = new Config.MachineItem() { ServerName = values[0], Domain = values[1], UserName = values[2], Password =password, EventPaths = parts[1] };
                        machines.Add(machine);
                    }
                }
            }
            return machines;
        }



        private List<Config.MachineItem> LoadMachinesFromXml(bool encrypt)
        {
            List<Config.MachineItem> machines=null;

            if (!File.Exists(_file))
            {

                ExtendedLogger.Write(String.Format("Error: File {0} doesn't exist", _file), EventLogEntryType.Error);
                return null;
            }

            try
            {
               
                // The whole file is deserialized as one list; on failure machines stays null and
                // that null is returned.
                machines= ObjectXMLSerializer<List<Config.MachineItem>>.Load(_file);
               
            }
            catch (Exception ex)
            {
                // Message, source and stack trace are logged separately, plus the first inner
                // exception, and nothing is rethrown.
                ExtendedLogger.Write(String.Format("Message: {0}", ex.Message), EventLogEntryType.Error);
                ExtendedLogger.Write(String.Format("Source: {0}", ex.Source), EventLogEntryType.Error);
                ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                if (ex.InnerException != null)
                {
                    ExtendedLogger.Write(String.Format("Inner exception: {0}", ex.InnerException.Message), EventLogEntryType.Error);
                    ExtendedLogger.Write(String.Format("Inner exception. Stack Trace: {0}", ex.InnerException.StackTrace.ToString()), EventLogEntryType.Error);
                }
            }
            return machines;

        }

    }
}
