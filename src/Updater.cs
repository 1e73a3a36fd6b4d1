/*
 * Downloads and unpacks app folders listed on an update server, on its own thread. Run polls every
 * 3 s and calls doUpdate once more time than update.delay has passed since the last check. It
 * stops polling after the app has launched and its process has exited. doUpdate reads update.lst;
 * for each listed name not already present it downloads name.zip to the temp folder and extracts
 * it into a new folder of that name. While the updating flag is set, App waits before launching.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using Ionic.Zip;

namespace AppLauncer
{
    class Updater
    {
        private LLog log = new LLog("Updater");

        private LauncherMain main;
        private bool updating = false;
        private String infoline;
        /// <summary>
        /// Starts at 0, so the first pass always runs an update check.
        /// </summary>
        private long lasttime = 0;

        public Updater(LauncherMain main)
        {           
            log.WriteLine("App Updater ");

            this.main = main;

            // Main Thread
            Thread t = new Thread(Run);
            t.Start();
        }

        public bool isUpdating()
        {
            return this.updating;
        }

        public void Run()
        {
            Thread.Sleep(100);       // just to make sure launch occurs after main has a chance

            try
            {
                log.WriteLine("Updater going to loop");

                // run while
                while (main.getApp() == null || (!main.getApp().isLaunched() || main.getApp().isRunning()))
                {
                    long diff = getMSecs() - lasttime;
                    if (diff > main.getProperties().getSleepBetweenUpdates())
                    {
                        doUpdate();
                    }

                    Thread.Sleep(3000);
                }
            }
            catch (Exception e)
            {
                log.WriteLine("got exception " + e);
                // Any failure, such as a network error, ends polling for good. updating is reset
                // so the launcher stops waiting.
                updating = false;
            }
            log.WriteLine("Updater loop out");
        }

        static long getMSecs()
        {
            return System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }
        

        private void doUpdate() {
            log.WriteLine("Doing update check");
            lasttime = getMSecs();

            updating = true;

            String u = main.getProperties().getUpdateURL()+"/update.lst";

            log.WriteLine("calling "+u);

            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();

            WebRequest request = WebRequest.Create(u);
            Stream sourceStream = request.GetResponse().GetResponseStream();

            System.IO.StreamReader file = new System.IO.StreamReader(sourceStream);
            for (; ; )
            {
                string line = file.ReadLine();
                // The list ends at end of stream or at the first empty line; any lines after that
                // are ignored.
                if (line == null || line.Length == 0)
                {
                    break;
                }

                // for each line
                string zipname = line + ".zip";
                String destFolder = Path.Combine(main.getProperties().getApplicationPath(), line);
                String tempfilepath = Path.Combine(main.getProperties().getTempPath(), zipname);
                // Skips names that would resolve outside the application or temp folder, such as
                // ones with .. segments.
                if (!isInside(main.getProperties().getApplicationPath(), destFolder) || !isInside(main.getProperties().getTempPath(), tempfilepath))
                {
                    log.WriteLine("skipping invalid line " + line);
                    continue;
                }

                // A folder that already exists is never downloaded again.
                if (Directory.Exists(destFolder) == false)
                {
                    log.WriteLine("got line " + line);
                    infoline = line;

                    // get file and unpack
                    string src = main.getProperties().getUpdateURL() + "/" + zipname;
                    log.WriteLine("getting " + src);

                    request = WebRequest.Create(src);
                    Stream s = request.GetResponse().GetResponseStream();

                    FileStream ts = File.Create(tempfilepath);
                    try
                    {
                        CopyStream(s, ts);
                    }
                    finally
                    {
                        ts.Close();
                    }
                    s.Close();

                    // unzip
                    Directory.CreateDirectory(destFolder);
                    // The folder is created before extraction, so if extraction fails the folder
                    // remains and later passes skip it.
                    ZipFile z = new ZipFile(tempfilepath);
                    foreach (ZipEntry entry in z)
                    {
                        // Entries whose names would land outside destFolder are not extracted.
                        if (isInside(destFolder, Path.Combine(destFolder, entry.FileName)))
                        {
                            entry.Extract(destFolder);
                        }
                        else
                        {
                            log.WriteLine("skipping zip entry " + entry.FileName);
                        }
                    }
                    z.Dispose();

                }

            }
            file.Close();

            // update finished
            infoline = "done";
            updating = false;
            log.WriteLine("doUpdate out");
        }


        private static bool isInside(string baseDir, string path)
        {
            // The trailing separator stops a sibling such as C:\app2\x from matching base C:\app.
            // The comparison ignores case, and a path equal to the base itself does not count as
            // inside.
            string b = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string p = Path.GetFullPath(path);
            return p.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        public static void CopyStream(Stream input, Stream output)
        {
            byte[] b = new byte[8192];
            int r;
            // Copies in 8 KB chunks until Read returns 0 at the end of the stream.
            while ((r = input.Read(b, 0, b.Length)) > 0)
            {
                output.Write(b, 0, r);
            }
        }


        internal string getInfo()
        {
            // infoline is null until the first folder downloads, giving just "Downloading ".
            return "Downloading " + infoline;
        }
    }
}
