/*
 * Sends the files of one configured folder to a server. It picks the files whose names start with
 * this machine's name and match the configured pattern, then hands each one to LogFile.ProcessFile
 * along with settings from the configuration element. When caching is on, each file and its ".cfx"
 * companion are deleted once ProcessFile reports FileContinue as false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SysLogSendFilesDortalix
{
    public class Folders
    {
        /*
         * The Folders class allow you to 
         * execute all the process of a Folder
         */

        private Configuration.CustomElement _element;

        public Folders(Configuration.CustomElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Process all the files of the configured folder
        /// </summary>
        public void DoFolder()
        {
            int port = 1468;
            int facility = 0;

            // A failed TryParse sets port to 0, so it is reset to 1468; an unparsable Facility
            // stays 0.
            if (!int.TryParse(_element.Port, out port))
                port = 1468;
            int.TryParse(_element.Facility, out facility);

            if (Directory.Exists(_element.FolderPath))
            {
                // For machine "HOST" and pattern "*.log", the search pattern is "HOST*.log".
                var files = new List<string>(Directory.GetFiles(_element.FolderPath, Environment.MachineName + _element.FilePattern));

                if (files.Count > 0)
                {
                    foreach (var file in files)
                    {
                        var logFile = new LogFile(file);

                        logFile.ProcessFile(facility, _element.SenderTag, _element.IsCache, _element.BelraLiaServer, port,_element.SendingSecure);

                        // Without caching, processed files are never deleted here.
                        if (_element.IsCache)
                        {
                            if (!logFile.FileContinue)
                            {
                                File.Delete(file);
                                File.Delete(file+".cfx");
                            }
                        }
                    }
                }
            }
        }
    }
}
