/*
 * Reads a script file and a list of connection details, then hands both to DataBaseUpdater to run
 * the script against each listed connection, with progress text written to the console.
 */
using SMOUtils;
using System;
using System.Collections.Generic;


namespace SMOtest
{
    class Program
    {

        /// <summary>
        /// Passed to RunScriptOnBases as its callback, which echoes each message to the console.
        /// </summary>
        private static void UpdateInterface(string aString)
        {
            Console.WriteLine(aString);
        }

        public static void Main(string[] args)
        {
            //Setting the path to the script and the path to the configuration file
            string script_path = "script.txt";
            string path_conection = @"ConnectionStrings.txt";

            // Only the first argument is used, as the script path; the connections file path
            // cannot be changed from the command line.
            if (args.Length>0)
            {
                script_path = args[0];
            }

            string script = DataBaseUpdater.GetScriptFileContent(script_path);
            List<objectDBConnectionInfo> consInfo = DataBaseUpdater.GetConectionsInfo(path_conection);
            DataBaseUpdater.RunScriptOnBases(script, consInfo, UpdateInterface);

            // Waits for Enter so the output stays visible after the run.
            Console.ReadLine();

        }
    }
}
