/*
 * Acts as an update step for a desktop application. It first waits for the running SelleLorTv
 * process to end, or else ends related processes, then asks an update server for the name of a
 * staged file and moves that file from the temp directory into the program's directory. Main
 * always finishes through Environment.Exit(-1), whether the update succeeds, is skipped or throws.
 */
using System;
using System.Net;
using System.IO;

using System.Diagnostics;


namespace check
{
    class Program
    {
        static void Main(string[] args)
        {

            try
            {
                Process[] processList = Process.GetProcessesByName("SelleLorTv");

                if (processList.Length > 0)
                {
                
                    // Only the first matching process is awaited before the update runs.
                    processList[0].WaitForExit();

                    checkifupdate();
                    Environment.Exit(-1);
                }
                else
                {


                    Process[] prs = Process.GetProcesses();

                    foreach (Process pr in prs)
                    {
                        // This is a case-sensitive substring test, and kill failures such as
                        // access denied are ignored.
                        if (pr.ProcessName.IndexOf("sellelor") != -1)
                        {

                            try
                            {
                                pr.Kill();
                                pr.WaitForExit();
                            }
                            catch
                            {
                            }
                        }
                    }


                    foreach (Process pr in prs)
                    {
                        if (pr.ProcessName.IndexOf("sdlna") != -1)
                        {

                            try
                            {
                                pr.Kill();
                                pr.WaitForExit();
                            }
                            catch
                            {
                            }
                        }
                    }




                    checkifupdate();
                    Environment.Exit(-1);


                }

            }
            catch
            {
                Environment.Exit(-1);
            }
        }


        /// <summary>
        /// An empty url returns the literal "NO URL" without a request, and network errors reach
        /// the caller.
        /// </summary>
        public static string Http(string url)
        {
            if (url.Length > 0)
            {



                WebRequest webRequest = WebRequest.Create(url);
                // A null proxy sends the request directly, bypassing any system proxy.
                webRequest.Proxy = null;

                string ret;
                using (StreamReader sr = new StreamReader(webRequest.GetResponse().GetResponseStream()))
                {
                    ret = sr.ReadToEnd();

                }

                return ret;
            }
            else
            {
                return "NO URL";
            }

        }

        public static void checkifupdate()
        {

            try
            {
                // The reply is expected as '#'-separated fields: a non-empty status, a version,
                // then the staged file name.
                string resultstring = Http(Environment.GetEnvironmentVariable("UPDATE_URL") ?? "http://www.vendor-updates.example/version.php");

                string[] tokens = resultstring.Split('#');

                string status = tokens[0];

                if (status.Length > 0)
                {
                        string version = tokens[1];

                        string versionname = tokens[2];

                        string tempdir = Path.GetTempPath();
                        string appdir = AppDomain.CurrentDomain.BaseDirectory;
                        // Dropping the last four characters gives the target name, e.g.
                        // "player.exe.tmp" (14 chars) becomes "player.exe". A shorter name, or a
                        // reply with fewer than three fields, throws into the empty catch.
                        string filename =  versionname.Substring(0, versionname.Length - 4);

                        // Both names must be bare file names, so the copy stays within the temp
                        // and application directories.
                        if (IsPlainFileName(versionname) && IsPlainFileName(filename) && File.Exists(Path.Combine(tempdir, versionname)))
                        {
                            File.Copy(Path.Combine(tempdir, versionname), Path.Combine(appdir, filename), true);
                            // The staged file is deleted only after the overwriting copy succeeds.
                            File.Delete(Path.Combine(tempdir, versionname));
                        }

                    

                }
            }
            catch 
            {
            }
        }
        
        public static void disableproxy()
        {
        }

        private static bool IsPlainFileName(string name)
        {
            return name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        

    }
}
